/*
 * Gives the tests one shared temporary folder, a background worker, a calibrated sensor and binary
 * recordings in the two record layouts the exporters read, and parses the TDMS and MAT files the
 * exporters write into name-to-values maps. Every name is resolved inside that one folder, so a
 * path returned by Recording or Merged can later be opened by Lines, ReadTdms or ReadMat under the
 * same name. The readers assert each header field as they walk the file, so a malformed output
 * fails at the first wrong field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using HID;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Writes the recordings the tests read, and reads back the TDMS and MAT files they write.
    /// </summary>
    static class Files
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by every test, so two tests that
        /// use the same name write the same file.
        /// </summary>
        static readonly string folder = Directory.CreateTempSubdirectory("recovib").FullName;

        public static string Path(string name) => System.IO.Path.Combine(folder, name);

        public static BackgroundWorker Worker() =>
            new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        /// <summary>Sensitivity 2: the 2g calibration (gain 0.5, offset 2) applies, not the 6g one.</summary>
        public static HIDCom Sensor()
        {
            var hid = new HIDCom();
            hid.Measure_Data.sensitivity = 2;
            hid.Device_Data_2g = new DEVICE_DATA { ax_gain = 0.5f, ay_gain = 0.5f, az_gain = 0.5f, ax_offset = 2, ay_offset = 2, az_offset = 2 };
            hid.Device_Data_6g = new DEVICE_DATA { ax_gain = 10, ay_gain = 10, az_gain = 10 };
            return hid;
        }

        /// <summary>One-sensor records: tick, x, y, z in groups of four.</summary>
        public static string Recording(string name, params int[] values)
        {
            using (var w = new BinaryWriter(File.Create(Path(name))))
            {
                // Each record is 10 bytes (a 4-byte tick and three 2-byte axes); values outside
                // the short range wrap in the cast, and a count not divisible by 4 throws at the
                // missing axis.
                for (int i = 0; i < values.Length; i += 4)
                {
                    w.Write((uint)values[i]);
                    w.Write((short)values[i + 1]);
                    w.Write((short)values[i + 2]);
                    w.Write((short)values[i + 3]);
                }
            }
            return Path(name);
        }

        /// <summary>Merged records: flag, x, y, z for each sensor; the sequence number is added.</summary>
        public static string Merged(string name, int sensors, params int[] values)
        {
            using (var w = new BinaryWriter(File.Create(Path(name))))
            {
                for (int i = 0; i < values.Length; i += 4)
                {
                    // The sequence number goes before the first sensor of each row: with sensors 2
                    // and eight values, i = 0 writes 0 and i = 4 writes nothing, giving one
                    // 18-byte row.
                    if (i / 4 % sensors == 0) w.Write((uint)(i / 4 / sensors));
                    w.Write((byte)values[i]);
                    w.Write((short)values[i + 1]);
                    w.Write((short)values[i + 2]);
                    w.Write((short)values[i + 3]);
                }
            }
            return Path(name);
        }

        /// <summary>
        /// Splits on CRLF only and drops empty entries, so a file ending in CRLF gives no trailing
        /// empty line.
        /// </summary>
        public static string[] Lines(string name) =>
            File.ReadAllText(Path(name)).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Channel path to values, from one TDMS segment.</summary>
        public static Dictionary<string, double[]> ReadTdms(string name)
        {
            using var r = new BinaryReader(File.OpenRead(Path(name)));
            Assert.Equal("TDSm", Encoding.ASCII.GetString(r.ReadBytes(4)));
            r.ReadUInt32();
            Assert.Equal(4713u, r.ReadUInt32());
            // 28 is the lead-in length (4 + 4 + 4 + 8 + 8 bytes); the next-segment offset must
            // reach the end of the file, so only a single segment is accepted.
            Assert.Equal(r.BaseStream.Length - 28, (long)r.ReadUInt64());
            long rawData = 28 + (long)r.ReadUInt64();
            var channels = new List<(string path, uint type, ulong count)>();
            for (uint n = r.ReadUInt32(); n > 0; n--)
            {
                var path = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                // Only channels carry a 20-byte raw data index; the root and groups carry
                // 0xFFFFFFFF, so nothing more is read for them before the property count, which
                // must be 0.
                if (r.ReadUInt32() == 20)
                {
                    var type = r.ReadUInt32();
                    Assert.Equal(1u, r.ReadUInt32());
                    channels.Add((path, type, r.ReadUInt64()));
                }
                Assert.Equal(0u, r.ReadUInt32());
            }
            Assert.Equal(rawData, r.BaseStream.Position);
            // Raw data is read in the order the channels were listed, each value type 7 read as
            // uint32 and any other as float; a repeated path throws.
            return channels.ToDictionary(c => c.path, c => Enumerable.Range(0, (int)c.count)
                .Select(_ => c.type == 7 ? r.ReadUInt32() : (double)r.ReadSingle()).ToArray());
        }

        /// <summary>Matrix name to values, from a Level 5 MAT-file of n x 1 uint32 or double matrices.</summary>
        public static Dictionary<string, double[]> ReadMat(string name)
        {
            var result = new Dictionary<string, double[]>();
            using var r = new BinaryReader(File.OpenRead(Path(name)));
            var header = r.ReadBytes(128);
            Assert.Equal(0x0100, BitConverter.ToInt16(header, 124));
            Assert.Equal("IM", Encoding.ASCII.GetString(header, 126, 2));
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                Assert.Equal(14, r.ReadInt32());
                // The size is counted from just after the size field, so the jump at the end of
                // the loop also skips any padding left after the data.
                long end = r.ReadInt32() + r.BaseStream.Position;
                r.ReadInt64();
                int mxClass = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt64();
                int rows = r.ReadInt32();
                Assert.Equal(1, r.ReadInt32());
                Assert.Equal(1, r.ReadInt32());
                int length = r.ReadInt32();
                // The name is padded to a multiple of 8: a length of 5 reads 8 bytes and keeps the
                // first 5.
                var matrix = Encoding.ASCII.GetString(r.ReadBytes((length + 7) / 8 * 8), 0, length);
                int type = r.ReadInt32();
                Assert.Equal(type == 6 ? 13 : 6, mxClass);
                Assert.Equal(rows * (type == 6 ? 4 : 8), r.ReadInt32());
                result[matrix] = Enumerable.Range(0, rows).Select(_ => type == 6 ? r.ReadUInt32() : r.ReadDouble()).ToArray();
                r.BaseStream.Position = end;
            }
            return result;
        }
    }
}
