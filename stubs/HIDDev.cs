// Stand-in for the sensor at the other end of the USB cable: the device can't be had here. It
// holds the two members that RecoVibTinyWizard.Device calls, Write and Read, and answers the
// 64-byte reports that Device writes in the layout that Device reads back. After an update request
// it answers as the boot loader, until a LOAD_PC jumps back to the application.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace HID
{
    public class HIDDev
    {
        // Application function codes (RecoVibTinyWizard.Msg) and boot loader commands (Bsl.CMD).
        const byte GET_STATE = 1, ARM = 2, RST_REQ = 23, SET_PARAM = 26, GET_PARAM = 27, GET_ACQ_TICK = 30;
        const byte RX_DATA_BLOCK_FAST = 0x1B, RX_PWD = 0x11, MASS_ERASE = 0x15, LOAD_PC = 0x17, TX_BSL_VERSION = 0x19;
        const byte FS_ID = 19, UPDATE_REQ_ID = 26;

        /// <summary>Battery reading sent in GET_STATE, and whether the sensor is on charge.</summary>
        public ushort Battery;
        public bool OnCharge;
        /// <summary>Ticks kept from the last ARM.</summary>
        public uint StartTick, StopTick;

        readonly byte[] bslVersion = { 0x01, 0x02 };
        readonly Dictionary<byte, (byte type, byte[] value)> parameters = new Dictionary<byte, (byte, byte[])>();
        readonly Dictionary<int, byte> programMemory = new Dictionary<int, byte>();
        readonly Stopwatch sinceMade = Stopwatch.StartNew();
        // Nothing sets another password, so it stays the one a mass erase leaves (Bsl.INIT_PWD).
        readonly byte[] password = Enumerable.Repeat((byte)0xFF, 32).ToArray();
        bool passwordAccepted;
        bool bootLoader;
        byte[] reply = new byte[64];

        public void Write(byte[] report)
        {
            byte function = report[2];
            var payload = new List<byte>();
            if (bootLoader)
            {
                switch (function)
                {
                    case MASS_ERASE:
                        programMemory.Clear();
                        passwordAccepted = false;
                        payload.Add(0);
                        break;
                    case RX_PWD:
                        passwordAccepted = report.Skip(3).Take(32).SequenceEqual(password);
                        payload.Add((byte)(passwordAccepted ? 0 : 5));
                        break;
                    case RX_DATA_BLOCK_FAST:
                        int address = report[3] | report[4] << 8;
                        for (int i = 6; passwordAccepted && i < report[1] + 2; i++)
                            programMemory[address + i - 6] = report[i];
                        return;
                    case TX_BSL_VERSION:
                        payload.AddRange(bslVersion);
                        break;
                    case LOAD_PC:
                        bootLoader = false;
                        return;
                }
            }
            else
            {
                switch (function)
                {
                    case SET_PARAM:
                        parameters[report[3]] = (report[4], report.Skip(5).Take(report[1] - 3).ToArray());
                        bootLoader = report[3] == UPDATE_REQ_ID && report[5] == 0xAA;
                        payload.Add(report[3]);
                        break;
                    case GET_PARAM:
                        var stored = parameters.TryGetValue(report[3], out var p) ? p : (report[4], new byte[0]);
                        payload.Add(report[3]);
                        payload.Add(stored.Item1);
                        payload.AddRange(stored.Item2);
                        break;
                    case GET_STATE:
                        ushort sum = (ushort)programMemory.Values.Sum(b => b);
                        payload.AddRange(new byte[] { 0, 0, (byte)(OnCharge ? 0 : 1) });
                        payload.AddRange(BitConverter.GetBytes(Battery));
                        payload.AddRange(BitConverter.GetBytes(sum));
                        break;
                    case ARM:
                        StartTick = BitConverter.ToUInt32(report, 6);
                        StopTick = BitConverter.ToUInt32(report, 10);
                        break;
                    case GET_ACQ_TICK:
                        short fs = parameters.TryGetValue(FS_ID, out var f) ? BitConverter.ToInt16(f.value, 0) : (short)0;
                        payload.AddRange(BitConverter.GetBytes((uint)(sinceMade.Elapsed.TotalSeconds * fs)));
                        break;
                    case RST_REQ:
                        return;
                }
            }
            reply = new byte[64];
            reply[0] = 0x3F;
            reply[1] = (byte)(payload.Count + 1);
            reply[2] = function;
            payload.CopyTo(reply, 3);
        }

        public void Read(byte[] report)
        {
            reply.CopyTo(report, 0);
        }
    }
}
