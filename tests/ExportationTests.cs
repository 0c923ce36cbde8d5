/*
 * End-to-end tests of the Exportation converters on small recordings built by the Files helpers.
 * Single-sensor files go through Export and are calibrated with a sensor's data. Merged
 * multi-sensor files go through ExportMerged, where each sensor's GAIN_OFFSET is applied and the
 * serials name the columns. Every converter returns an empty string on success and an error
 * message otherwise, and it checks its worker for cancellation. The Synchronization test calls its
 * steps in the order they build on each other: latest start, offset, truncation, merge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Exportation;
using NAudio.Wave;
using Xunit;

namespace Tests
{
    public class ExportationTests
    {
        /// <summary>
        /// With the invariant culture, decimals in the text output always use "." whatever the
        /// machine's settings.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        static readonly List<string> Serials = new List<string> { "S0", "S1" };
        /// <summary>
        /// Sensor S0 passes values unchanged. S1 adds offset 1 and then multiplies by gain 2, so
        /// raw (4, 5, 6) gives (2·5, 2·6, 2·7) = (10, 12, 14).
        /// </summary>
        static readonly List<SetParam.GAIN_OFFSET> Gains = new List<SetParam.GAIN_OFFSET>
        {
            new SetParam.GAIN_OFFSET { ax_gain = 1, ay_gain = 1, az_gain = 1 },
            new SetParam.GAIN_OFFSET { ax_gain = 2, ay_gain = 2, az_gain = 2, ax_offset = 1, ay_offset = 1, az_offset = 1 },
        };

        /// <summary>Calibrated with the 2g data: (6, -4, 1) at tick 1000 and (2, 3, 0) at tick 1010.</summary>
        static string One(string name) => Files.Recording(name, 1000, 10, -10, 0, 1010, 2, 4, -2);

        /// <summary>Two sensors, the second one padded (flag 1) in the first record: rows
        /// (10, 20, 30, 0, 0, 0) and (1, 2, 3, 10, 12, 14).</summary>
        static string Two(string name) => Files.Merged(name, 2, 0, 10, 20, 30, 1, 5, 5, 5, 0, 1, 2, 3, 0, 4, 5, 6);

        /// <summary>
        /// Reads the whole output file as consecutive Int16 values in the machine's byte order.
        /// </summary>
        static short[] Shorts(string name)
        {
            var bytes = File.ReadAllBytes(Files.Path(name));
            return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, 2 * i)).ToArray();
        }

        [Fact]
        public void BinaryExportsScaleToFixedPoint()
        {
            Assert.Equal("", ExportToBinary.Export(One("bin1.in"), Files.Path("bin1.out"), Files.Sensor(), Files.Worker()));
            // Ticks from 0, Q6.9 values; a uint tick reads as two shorts.
            Assert.Equal(new short[] { 0, 0, 3072, -2048, 512, 10, 0, 1024, 1536, 0 }, Shorts("bin1.out"));

            // Each sensor is scaled by its own entry in the list. S0's (10, 20, 30) times 512
            // gives 5120, 10240, 15360. S1's (10, 12, 14) times 128 gives 1280, 1536, 1792, and
            // the padded record writes zeros.
            Assert.Equal("", ExportToBinary.ExportMerged(Two("bin2.in"), Files.Path("bin2.out"), Gains, Serials,
                Files.Path("bin2.txt"), new List<double> { 512, 128 }, Files.Worker()));
            Assert.Equal(new short[] { 0, 0, 5120, 10240, 15360, 0, 0, 0, 1, 0, 512, 1024, 1536, 1280, 1536, 1792 }, Shorts("bin2.out"));
        }

        [Fact]
        public void BinaryLayoutTextLabelsEachSensorsQFormat()
        {
            // The layout file is first filled with 5000 '#' characters, so the test can show that
            // the export replaces it rather than writing over its start.
            File.WriteAllText(Files.Path("layout.txt"), new string('#', 5000));
            var serials = new List<string> { "A", "B", "C", "D", "E" };
            var merged = Files.Merged("layout.in", 5, 0, 1, 1, 1, 0, 1, 1, 1, 0, 1, 1, 1, 0, 1, 1, 1, 0, 1, 1, 1);
            var gains = Enumerable.Repeat(Gains[0], 5).ToList();
            Assert.Equal("", ExportToBinary.ExportMerged(merged, Files.Path("layout.out"), gains, serials,
                Files.Path("layout.txt"), new List<double> { 100, 512, 128, 16, 3 }, Files.Worker()));
            var text = File.ReadAllText(Files.Path("layout.txt"));
            // The scale factors give these labels: 512 gives Q6.9, 128 gives Q8.7, 16 and 3 both
            // give Q11.4, and 100 gives empty parentheses.
            Assert.Contains("- Int16      az #A () \r\n", text);
            Assert.Contains("- Int16      ax #B (Q6.9) \r\n", text);
            Assert.Contains("- Int16      ay #C (Q8.7) \r\n", text);
            Assert.Contains("- Int16      az #D (Q11.4) \r\n", text);
            Assert.Contains("- Int16      az #E (Q11.4) \r\n", text);
            // The older, longer file leaves nothing behind.
            Assert.DoesNotContain("#####", text);
        }

        [Fact]
        public void CsvExportsWriteOneRowPerRecord()
        {
            // The output file is first filled with 5000 zero bytes, so stale data would show up as
            // extra lines.
            File.WriteAllBytes(Files.Path("csv1.out"), new byte[5000]);
            Assert.Equal("", ExportToCSV.Export(One("csv1.in"), Files.Path("csv1.out"), Files.Sensor(), Files.Worker(), Invariant));
            // Single-sensor CSV keeps the absolute ticks, uses ';' as separator and writes whole
            // numbers.
            Assert.Equal(new[] { "ticks;ax;ay;az", "1000;6;-4;1", "1010;2;3;0" }, Files.Lines("csv1.out"));

            // The merged CSV uses the separator passed in and appends "_" plus the serial to each
            // axis name. The padded sensor reads 0.
            Assert.Equal("", ExportToCSV.ExportMerged(Two("csv2.in"), Files.Path("csv2.out"), Gains, Serials, Files.Worker(), Invariant, ","));
            Assert.Equal(new[] { "ticks,ax_S0,ay_S0,az_S0,ax_S1,ay_S1,az_S1", "0,10,20,30,0,0,0", "1,1,2,3,10,12,14" }, Files.Lines("csv2.out"));
        }

        [Fact]
        public void TextExportsWriteTabSeparatedRows()
        {
            Assert.Equal("", ExportToText.Export(One("txt1.in"), Files.Path("txt1.out"), Files.Sensor(), Files.Worker(), Invariant));
            // Text export, unlike CSV, counts ticks from the first record.
            Assert.Equal(new[] { "ticks\tax\tay\taz", "0\t6\t-4\t1", "10\t2\t3\t0" }, Files.Lines("txt1.out"));

            Assert.Equal("", ExportToText.ExportMerged(Two("txt2.in"), Files.Path("txt2.out"), Gains, Serials, Files.Worker(), Invariant));
            // Merged text writes every value with three decimals.
            Assert.Equal(new[] { "ticks\tax_S0\tay_S0\taz_S0\tax_S1\tay_S1\taz_S1",
                "0\t10.000\t20.000\t30.000\t0.000\t0.000\t0.000", "1\t1.000\t2.000\t3.000\t10.000\t12.000\t14.000" }, Files.Lines("txt2.out"));
        }

        [Fact]
        public void LabViewExportsWriteTdmsChannels()
        {
            Assert.Equal("", ExportToLabView.Export(One("tdms1.in"), Files.Path("tdms1.tdms"), Files.Sensor(), Files.Worker()));
            var one = Files.ReadTdms("tdms1.tdms");
            // Channels sit in one group in the order ticks, ax, ay, az, and the ticks start at 0.
            Assert.Equal(new[] { "/'Recovib Data'/'ticks'", "/'Recovib Data'/'ax'", "/'Recovib Data'/'ay'", "/'Recovib Data'/'az'" }, one.Keys);
            Assert.Equal(new double[][] { new double[] { 0, 10 }, new double[] { 6, 2 }, new double[] { -4, 3 }, new double[] { 1, 0 } }, one.Values);

            // Merged TDMS channel names append the serial with no underscore: ticks plus three
            // axes for each of two sensors gives 7 channels.
            Assert.Equal("", ExportToLabView.ExportMerged(Two("tdms2.in"), Files.Path("tdms2.tdms"), Gains, Serials, 2, Files.Worker()));
            var two = Files.ReadTdms("tdms2.tdms");
            Assert.Equal(new double[] { 0, 1 }, two["/'Recovib Data'/'ticks'"]);
            Assert.Equal(new double[] { 10, 1 }, two["/'Recovib Data'/'axS0'"]);
            Assert.Equal(new double[] { 0, 14 }, two["/'Recovib Data'/'azS1'"]);
            Assert.Equal(7, two.Count);
        }

        [Fact]
        public void IlNumericsExportsWriteMatMatrices()
        {
            Assert.Equal("", ExportToMAT5UsingILNumerics.Export(One("mat1.in"), Files.Path("mat1.mat"), Files.Sensor(), Files.Worker()));
            var one = Files.ReadMat("mat1.mat");
            Assert.Equal(new[] { "ticks", "ax", "ay", "az" }, one.Keys);
            Assert.Equal(new double[][] { new double[] { 0, 10 }, new double[] { 6, 2 }, new double[] { -4, 3 }, new double[] { 1, 0 } }, one.Values);

            Assert.Equal("", ExportToMAT5UsingILNumerics.ExportMerged(Two("mat2.in"), Files.Path("mat2.mat"), Gains, Serials, 2, Files.Worker()));
            var two = Files.ReadMat("mat2.mat");
            // Unlike the TDMS channels, the MAT variable names put "_" before the serial.
            Assert.Equal(new[] { "ticks", "ax_S0", "ay_S0", "az_S0", "ax_S1", "ay_S1", "az_S1" }, two.Keys);
            Assert.Equal(new double[] { 20, 2 }, two["ay_S0"]);
            Assert.Equal(new double[] { 0, 12 }, two["ay_S1"]);
        }

        [Fact]
        public void NoDllMatExportWritesHeaderThenEightByteElements()
        {
            Assert.Equal("", ExportToMAT5UsingNoDLL.Export(One("nodll.in"), Files.Path("nodll.mat"), Files.Sensor(), Files.Worker()));
            var bytes = File.ReadAllBytes(Files.Path("nodll.mat"));
            // The file is a 128-byte header, then for each of the 2 records four elements of 8
            // bytes each (a 4-byte tag and 4 data bytes).
            Assert.Equal(128 + 2 * 4 * 8, bytes.Length);
            // Version 0x0100 and "MI" read little-endian, as the data are written.
            Assert.Equal(new byte[] { 0, 1, (byte)'I', (byte)'M' }, bytes[124..128]);
            // Small data elements: type (6 uint32, 7 single) then 4 bytes, in little-endian tags.
            Assert.Equal(new byte[] { 6, 0, 4, 0 }, bytes[128..132]);
            // Record 0's elements start at 128, 136, 144 and 152, so ay's data lies at 148. Record
            // 1 starts at 160, with its tick data at 164 and az's data at 188. The tick keeps its
            // absolute value.
            Assert.Equal(1000u, BitConverter.ToUInt32(bytes, 132));
            Assert.Equal(new byte[] { 7, 0, 4, 0 }, bytes[136..140]);
            Assert.Equal(-4f, BitConverter.ToSingle(bytes, 148));
            Assert.Equal(1010u, BitConverter.ToUInt32(bytes, 164));
            Assert.Equal(0f, BitConverter.ToSingle(bytes, 188));
        }

        [Fact]
        public void WavExportFiltersAndClipsEachAxis()
        {
            // One sensor with three identical records: x 100, y -100 and z 1.
            var merged = Files.Merged("wav.in", 1, 0, 100, -100, 1, 0, 100, -100, 1, 0, 100, -100, 1);
            Assert.Equal("", ExportToWav.ExportMerged(merged, Files.Path("wav"), new List<SetParam.GAIN_OFFSET> { Gains[0] },
                new List<string> { "S0" }, 3, new List<int> { 2 }, Files.Worker()));

            float[] Samples(string axis)
            {
                using var reader = new WaveFileReader(Files.Path("wav_" + axis + "_S0.wav"));
                // Output is 16-bit audio at 1024 samples per second, one file per axis named with
                // the serial.
                Assert.Equal(1024, reader.WaveFormat.SampleRate);
                Assert.Equal(16, reader.WaveFormat.BitsPerSample);
                return Enumerable.Range(0, 3).Select(_ => reader.ReadNextSampleFrame()[0]).ToArray();
            }
            // Clipped to +-2 * 9.81, then scaled to -1..1.
            Assert.All(Samples("X"), s => Assert.Equal(1, s, 0.001));
            Assert.All(Samples("Y"), s => Assert.Equal(-1, s, 0.001));
            var z = Samples("Z");
            // For the z input of 1, the first two outputs match these filter factors divided by
            // the 19.62 full scale, so the filter changes the value from one sample to the next.
            Assert.Equal(0.99846834 / 19.62, z[0], 0.0001);
            Assert.Equal(0.99693674 * 0.99846834 / 19.62, z[1], 0.0001);
        }

        [Fact]
        public void CopiesKeepRecordsAndCorrectTickDrift()
        {
            var input = One("copy.in");
            Assert.Equal("", Synchronization.CopyMeasureBin(input, Files.Path("copy1.out"), Files.Worker()));
            // CopyMeasureBin produces a byte-for-byte copy.
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(Files.Path("copy1.out")));

            // The return value is the record count, 2. Each tick becomes tick·1.5 + 5, for example
            // 1000·1.5 + 5 = 1505 and 1010·1.5 + 5 = 1520. The raw values are copied without
            // calibration.
            Assert.Equal(2u, Synchronization.ExportCopy(true, 1.5f, 5, input, Files.Path("copy2.out"), Files.Sensor(), Files.Worker()));
            Assert.Equal(new short[] { 1505, 0, 10, -10, 0, 1520, 0, 2, 4, -2 }, Shorts("copy2.out"));
        }

        [Fact]
        public void RecordingsAreAlignedOnTheLatestStartAndMerged()
        {
            var files = new List<string>();
            foreach (var (name, start, count) in new[] { ("a", 100, 20), ("b", 102, 20), ("c", 105, 18) })
                files.Add(Files.Recording("align_" + name, Enumerable.Range(0, count).SelectMany(k => new[] { start + k, k, -k, start }).ToArray()));
            var worker = Files.Worker();
            var aligned = files.Select(f => f + ".aligned").ToList();

            // The latest start is c's tick 105.
            Assert.Equal(105u, Synchronization.GetTheMaxCounter(files, worker));
            // The offset is 105 minus the earliest start 100, which is 5.
            Assert.Equal(5u, Synchronization.GetMaxOffset(files, 105, worker));
            Synchronization.TruncateFile(files, 5, aligned, Files.Sensor(), 105, 0, worker);
            // Each file is cut at its tail by the records it started earlier than the latest one
            // (a: none, b: 2, c: 5), so a and b keep 15 records and the shorter c 13.
            Assert.Equal(new long[] { 150, 150, 130 }, aligned.Select(f => new FileInfo(f).Length));

            Synchronization.BinariesMergingData(aligned, new List<uint> { 20, 20, 18 }, Files.Path("align.merged"), Gains, worker);
            var merged = File.ReadAllBytes(Files.Path("align.merged"));
            // There are 15 merged records, as many as the longest aligned file. Each takes 25
            // bytes: a 4-byte sequence number, then for each of three sensors a 1-byte flag and
            // three shorts.
            Assert.Equal(15 * 25, merged.Length);
            // Record 0: sequence 0, then flag and x, y, z of each sensor, all at tick 105.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 5, 0, 251, 255, 100, 0, 0, 3, 0, 253, 255, 102, 0, 0, 0, 0, 0, 0, 105, 0 }, merged[0..25]);
            // Sensor c ran out after 13 records: padding from record 13 on, while b still holds data.
            Assert.Equal(new byte[] { 13, 0, 0, 0, 0, 18, 0, 238, 255, 100, 0, 0, 16, 0, 240, 255, 102, 0, 1, 0, 0, 0, 0, 0, 0 }, merged[325..350]);
        }

        [Fact]
        public void ExportationsListTheirLabels()
        {
            // Reads each enum value's Description attribute, in declaration order.
            var labels = Enum.GetValues<Exportations>().Select(e => ((DescriptionAttribute)typeof(Exportations)
                .GetField(e.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description);
            Assert.Equal(new[] { "Binary", "Text", "CSV", "Level 5 MAT-File (Version 1)", "Level 5 MAT-File (Version 2 - Array)",
                "Level 5 MAT-File (Version 3 - Structure)", "LabView (Not Implemented)", "Wav file", "Merged Binary" }, labels);
            Assert.Equal(8, (int)Exportations.Mbinary);
        }

        [Fact]
        public void CancelledWorkerStopsBeforeTheFirstRecord()
        {
            var worker = Files.Worker();
            // When cancelled before it starts, CSV writes only the header, while TDMS and MAT
            // leave empty files.
            worker.CancelAsync();
            Assert.Equal("", ExportToCSV.Export(One("cancel.in"), Files.Path("cancel.csv"), Files.Sensor(), worker, Invariant));
            Assert.Equal(new[] { "ticks;ax;ay;az" }, Files.Lines("cancel.csv"));
            // These calls reuse cancel.in, which One already created above.
            Assert.Equal("", ExportToLabView.Export(Files.Path("cancel.in"), Files.Path("cancel.tdms"), Files.Sensor(), worker));
            Assert.Equal(0, new FileInfo(Files.Path("cancel.tdms")).Length);
            Assert.Equal("", ExportToMAT5UsingILNumerics.Export(Files.Path("cancel.in"), Files.Path("cancel.mat"), Files.Sensor(), worker));
            Assert.Equal(0, new FileInfo(Files.Path("cancel.mat")).Length);
        }

        [Fact]
        public void MissingInputFileReturnsItsMessage()
        {
            var missing = Files.Path("missing.bin");
            // A missing input returns a message naming the file instead of throwing, unlike
            // Bsl.Load_Code_File.
            Assert.Contains("missing.bin", ExportToBinary.Export(missing, Files.Path("missing.out"), Files.Sensor(), Files.Worker()));
            Assert.Contains("missing.bin", ExportToWav.ExportMerged(missing, Files.Path("missing"), Gains, Serials, 1, new List<int> { 2, 2 }, Files.Worker()));
        }
    }
}
