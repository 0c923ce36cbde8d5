/*
 * Unit tests that drive Device and Bsl against Device's Com object, with no hardware attached.
 * Each test writes settings or sends requests, then checks what the getters or the public fields
 * return from the last reply. Settings go in through the setters and come back through the
 * getters, so one test covers both directions. The bootloader test depends on call order: update
 * request, mass erase, password, version, and then bslBOR to return to the application. The last
 * test turns a small text code file into addressed blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RecoVibTinyWizard;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Device speaks to the stand-in of the sensor, its Com.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void SettingsWrittenAreReadBack()
        {
            var device = new Device();
            // The serial number is written into Com as a raw 64-byte report. Five header bytes
            // (two bytes, then the function, parameter id and type) are followed by the eight
            // ASCII digits at offset 5, and the rest of the report stays zero.
            var serial = new byte[64];
            new byte[] { 0x3F, 11, (byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.SN_ID, (byte)Msg.ParamType.SN8 }.CopyTo(serial, 0);
            "90123456".Select(c => (byte)c).ToArray().CopyTo(serial, 5);
            device.Com.Write(serial);
            Assert.Equal("90123456", device.GetSN());

            device.setSensitivity(6);
            device.setCalibrationStatus(1);
            device.setCoeffA(1.0005f);
            device.setCoeffB(-12.5f);
            // The time has a millisecond part, so the equality check on GetCalibDateId shows that
            // the stored date keeps milliseconds.
            var calibrated = new DateTime(2026, 12, 14, 9, 30, 15, 250);
            device.setDateTime(calibrated, (byte)Msg.ParamId.CALIB_DATE_ID);
            // The same setter stores either date, and the parameter id passed with it decides
            // which one.
            device.setDateTime(calibrated.AddYears(1), (byte)Msg.ParamId.REMINDER_DATE_ID);
            Assert.Equal(6, device.GetSensitivity());
            Assert.Equal(1, device.GetCalibStateId());
            Assert.Equal(1.0005f, device.getCoeffA());
            Assert.Equal(-12.5f, device.getCoeffB());
            Assert.Equal(calibrated, device.GetCalibDateId());
            Assert.Equal(calibrated.AddYears(1), device.GetReminderDateId());
            // A gain never set reads as 0 of the type asked for.
            Assert.Equal(0f, device.GetAx_gain_2g());
            // After these calls the public sensitivity field also holds 6, the same value the
            // getter returned.
            Assert.Equal(6, device.sensitivity);
        }

        [Fact]
        public void GetterThrowsOnAReplyOfAnotherType()
        {
            var device = new Device();
            // The date is stored under coefficient A's id, so the reply carries a date type while
            // getCoeffA expects a float.
            device.setDateTime(DateTime.Today, (byte)Msg.ParamId.A_COFF_ID);
            Assert.Throws<InvalidCastException>(() => device.getCoeffA());
        }

        /// <summary>
        /// On charge, a battery value of 10000 gives level 0, 20000 gives about 0.498 and 24000
        /// gives 0.99. Off charge, the level is 1.
        /// </summary>
        [Theory]
        [InlineData(true, 20000, 0.49810717f)]
        [InlineData(true, 24000, 0.99f)]
        [InlineData(true, 10000, 0f)]
        [InlineData(false, 20000, 1f)]
        public void StateGivesBatteryLevel(bool onCharge, int battery, float level)
        {
            var device = new Device();
            device.Com.OnCharge = onCharge;
            device.Com.Battery = (ushort)battery;
            device.GetState();
            Assert.Equal(level, device.batLevel, 0.00001f);
            // A state reply in these cases leaves the checksum field at 0.
            Assert.Equal(0, device.checksum);
        }

        [Fact]
        public void ArmKeepsTicksAndAcquisitionTickFollowsTheRate()
        {
            var clock = Stopwatch.StartNew();
            var device = new Device();
            device.setArm(0x12345678, 0x9ABCDEF0);
            // Both tick values fill a full uint, and they reach Com unchanged.
            Assert.Equal(0x12345678u, device.Com.StartTick);
            Assert.Equal(0x9ABCDEF0u, device.Com.StopTick);

            // Before any sampling rate is set, the acquisition tick reads 0.
            device.GetAcqTick();
            Assert.Equal(0, device.getTickVal());
            // At a rate of 1000 the tick counts about one per millisecond. After a 30 ms sleep it
            // must be at least 30 and at most the stopwatch time since the test began.
            device.setFS(1000);
            Thread.Sleep(30);
            device.GetAcqTick();
            long ticks = device.getTickVal();
            Assert.InRange(ticks, 30, clock.ElapsedMilliseconds);
            // No reply to a reset: the last reply stays.
            device.ResetRequest();
            Assert.Equal(ticks, device.getTickVal());
            // A reply of another function gives 0.
            device.GetState();
            Assert.Equal(0, device.getTickVal());
        }

        [Fact]
        public void BootLoaderSequence()
        {
            var device = new Device();
            device.UpdateRequest();
            device.MassErase();
            device.SetPassword(Bsl.BAD_PWD);
            // A nonzero byte 3 in the HID reply marks a rejected password, and the initial
            // password clears it.
            Assert.NotEqual(0, device.inHidReport[3]);
            device.SetPassword(Bsl.INIT_PWD);
            Assert.Equal(0, device.inHidReport[3]);
            device.GetBslVersion();
            // GetHidAnswer turns the version reply into this digit string.
            Assert.Equal("190102", device.GetHidAnswer());
            device.bslBOR();
            // Back in the application: the two bytes that bslBOR wrote sum to 0xA9.
            device.GetState();
            Assert.Equal(0x04 + 0xA5, device.checksum);

            // Clearing byte 1 of the reply makes GetHidAnswer return null.
            device.inHidReport[1] = 0;
            Assert.Null(device.GetHidAnswer());
        }

        [Fact]
        public void CodeFileGivesAddressedBlocks()
        {
            var path = Files.Path("firmware.txt");
            // Lines starting with "@" set an address, lines of hex bytes are data, and "q" ends
            // the file.
            File.WriteAllLines(path, new[] { "@4400", "31 40 00 24 B2", "40 80 5A", "@FFFE", "00 44", "q" });
            var bsl = new Bsl();
            bsl.Load_Code_File(path);
            // Each data line becomes its own block: the address low byte, the address high byte, a
            // 0, then the data. Line two continues at 0x4400 + 5 = 0x4405 because line one held
            // five bytes.
            Assert.Equal(3, bsl.command_idx);
            Assert.Equal(new byte[] { 0x00, 0x44, 0, 0x31, 0x40, 0x00, 0x24, 0xB2, 0xFF }, bsl.RX_Data_Blocks[0]);
            Assert.Equal(new byte[] { 0x05, 0x44, 0, 0x40, 0x80, 0x5A, 0xFF }, bsl.RX_Data_Blocks[1]);
            // Unlike the first two blocks, the block for the new address 0xFFFE has no trailing
            // 0xFF.
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0, 0x00, 0x44 }, bsl.RX_Data_Blocks[2]);

            // A malformed line or a missing file reaches the caller.
            File.WriteAllLines(path, new[] { "@4400", "31 4G" });
            // "4G" is not a hex byte, so parsing fails with a FormatException.
            Assert.Throws<FormatException>(() => bsl.Load_Code_File(path));
            Assert.Throws<FileNotFoundException>(() => bsl.Load_Code_File(Files.Path("missing.txt")));
        }
    }
}
