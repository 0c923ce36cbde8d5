/*
 * Converts recorded accelerometer binaries into MATLAB MAT-file data through ILNumerics, either
 * for one sensor or for a merged multi-sensor file. Each method reads fixed-layout records from a
 * FileData input reader and turns raw int16 counts into calibrated values as (raw + offset) ×
 * gain. All values stay in memory until the input ends. Progress goes to the BackgroundWorker as
 * rising whole percentages; cancelling stops reading and skips the write, while low memory stops
 * reading but still writes what was gathered. The method returns an empty string on success, or
 * the text of a warning or a caught exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using HID;

using ILNumerics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Devices;


namespace Exportation
{
    public class ExportToMAT5UsingILNumerics
    {
        /// <summary>
        /// Reads a merged file whose rows hold, per sensor in serial order, a flag byte and three
        /// int16 axes, with a uint32 tick before the first sensor's block only. A row is therefore
        /// 11 + 7 × (N − 1) bytes, e.g. 25 bytes for 3 sensors. gOffsetP needs an entry for each
        /// serial. numberOfLine must be at least the row count, because extra rows index past the
        /// arrays, throw, and come back as the exception message.
        /// </summary>
        public static string ExportMerged(string originFilePath, string destinationFile, List<SetParam.GAIN_OFFSET> gOffsetP, List<string> serial, uint numberOfLine, BackgroundWorker worker)
        {
            uint counter;
            short sensor_x, sensor_y, sensor_z;
            double progress;
            double ax = 0, ay = 0, az = 0;

            int progressPercentage = 0, oldProgressPercentage = 0;

            int numberSensor = serial.Count();

            byte flag;

            /////////////////
            List<uint> InputTimestampsVector = new List<uint>();
            // Each sensor array is preallocated to numberOfLine entries, and rows never read stay
            // 0. After a low-memory stop, or with numberOfLine above the row count, the axis
            // arrays end in zeros and are longer than "ticks".
            double[][] InputSensorVectorForAll_X = new double[numberSensor][];
            double[][] InputSensorVectorForAll_Y = new double[numberSensor][];
            double[][] InputSensorVectorForAll_Z = new double[numberSensor][];

            for (int i = 0; i < numberSensor; i++)
            {
                InputSensorVectorForAll_X[i] = new double[numberOfLine];
                InputSensorVectorForAll_Y[i] = new double[numberOfLine];
                InputSensorVectorForAll_Z[i] = new double[numberOfLine];
            }
            string output = string.Empty;

            try
            {
                // FileData supplies both the input reader and the output stream that receives the
                // MAT data.
                using (FileData org = new FileData(originFilePath, destinationFile, false))
                {
                    uint line = 0;

                    while (org.inputBinaryReader.BaseStream.Position < org.inputBinaryReader.BaseStream.Length)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }

                        for (int sensor = 0; sensor < numberSensor; sensor++)
                        {
                            // Only the first sensor's block carries the row's tick, so "ticks"
                            // grows by exactly one entry per row. For files built by
                            // BinariesMergingData that tick is the row number 0, 1, 2, and so on.
                            if (sensor == 0)
                            {
                                counter = org.inputBinaryReader.ReadUInt32();
                                flag = org.inputBinaryReader.ReadByte();
                                sensor_x = org.inputBinaryReader.ReadInt16();
                                sensor_y = org.inputBinaryReader.ReadInt16();
                                sensor_z = org.inputBinaryReader.ReadInt16();

                                // Flag 0 is a real sample, calibrated per axis: raw 100 with
                                // offset −20 and gain 0.5 gives 40. Flag 1 stores zeros. Any other
                                // flag leaves ax, ay and az as last set, which is the value of the
                                // sensor processed just before, or 0 at the very start.
                                if (flag == 0)
                                {
                                    ax = (sensor_x + gOffsetP[sensor].ax_offset) * gOffsetP[sensor].ax_gain;
                                    ay = (sensor_y + gOffsetP[sensor].ay_offset) * gOffsetP[sensor].ay_gain;
                                    az = (sensor_z + gOffsetP[sensor].az_offset) * gOffsetP[sensor].az_gain;
                                }
                                else if (flag == 1)
                                {
                                    ax = 0;
                                    ay = 0;
                                    az = 0;
                                }                                

                                InputTimestampsVector.Add(counter);
                                InputSensorVectorForAll_X[sensor][line] = ax;
                                InputSensorVectorForAll_Y[sensor][line] = ay;
                                InputSensorVectorForAll_Z[sensor][line] = az;
                            }
                            else
                            {
                                // Later sensors' blocks have no tick, only the flag and three
                                // axes, 7 bytes in all.
                                flag = org.inputBinaryReader.ReadByte();
                                sensor_x = org.inputBinaryReader.ReadInt16();
                                sensor_y = org.inputBinaryReader.ReadInt16();
                                sensor_z = org.inputBinaryReader.ReadInt16();

                                if (flag == 0)
                                {
                                    ax = (sensor_x + gOffsetP[sensor].ax_offset) * gOffsetP[sensor].ax_gain;
                                    ay = (sensor_y + gOffsetP[sensor].ay_offset) * gOffsetP[sensor].ay_gain;
                                    az = (sensor_z + gOffsetP[sensor].az_offset) * gOffsetP[sensor].az_gain;
                                }
                                else if (flag == 1)
                                {
                                    ax = 0;
                                    ay = 0;
                                    az = 0;
                                }

                                InputSensorVectorForAll_X[sensor][line] = ax;
                                InputSensorVectorForAll_Y[sensor][line] = ay;
                                InputSensorVectorForAll_Z[sensor][line] = az;
                            }
                        }
                        // Gives the share of input bytes consumed, truncated to an integer:
                        // position 2,500 of 10,000 gives 25.
                        progress = org.inputBinaryReader.BaseStream.Position;
                        progress /= org.inputBinaryReader.BaseStream.Length;
                        progress *= 100.0;
                        line++;

                        progressPercentage = (int)progress;

                        // Reporting only when the integer rises limits the events to about 100,
                        // however many rows there are.
                        if (progressPercentage > oldProgressPercentage)
                        {
                            worker.ReportProgress(progressPercentage);
                            oldProgressPercentage = progressPercentage;
                        }

                        // Checked after every complete row, so a stop always lands on a row
                        // boundary and the data gathered so far is still written below.
                        if (hasNotEnoughMemoryToContinueParsing())
                        {
                            output += "Export Incomplete (After " + progressPercentage + " %).\nNot Enough memory to write the whole file.\nPartial file is written.";
                            break;
                        }
                    }

                    // A low-memory stop does not set CancellationPending, so it falls through to
                    // the write with partial arrays; only a cancel skips writing.
                    if (!worker.CancellationPending)
                    {
                        // 101 lies outside the 0–100 values sent while reading, so it tells the
                        // reading phase apart from the write phase.
                        worker.ReportProgress(101);

                        using (var ifile = new ILMatFile())
                        {
                            // The variables are named "ticks" and, per sensor, "ax_", "ay_" or
                            // "az_" followed by that sensor's serial string, e.g. serial "S1"
                            // gives "ax_S1".
                            ifile.AddArray(ILMath.array(InputTimestampsVector.ToArray()), "ticks");
                            for (int i = 0; i < numberSensor; i++)
                            {
                                ifile.AddArray(ILMath.array(InputSensorVectorForAll_X[i]), "ax_" + serial[i]);
                                ifile.AddArray(ILMath.array(InputSensorVectorForAll_Y[i]), "ay_" + serial[i]);
                                ifile.AddArray(ILMath.array(InputSensorVectorForAll_Z[i]), "az_" + serial[i]);
                            }
                            // All arrays are added first; the whole MAT content then goes to the
                            // base stream of the FileData output writer in one call.
                            ifile.Write(org.ouputStreamWriter.BaseStream);
                        }


                        //cleaning memory
                        InputTimestampsVector.Clear();
                        // Dropping these references before GC.Collect makes the large arrays
                        // unreachable so the collection can reclaim them. This cleanup runs only
                        // when the write ran.
                        InputTimestampsVector = null;
                        InputSensorVectorForAll_X = null;
                        InputSensorVectorForAll_Y = null;
                        InputSensorVectorForAll_Z = null;
                        GC.Collect();
                    }
                }
            }
            catch (Exception msg)
            {
                // Any exception ends the export, such as end-of-stream on a truncated last row or
                // a row index past numberOfLine. Its message is appended after any memory warning
                // and returned instead of thrown.
                output += msg.Message;
                return output;
            }
            return output;          
        }

        /// <summary>
        /// Handles a single-sensor file of 10-byte records: a uint32 tick and three int16 axes,
        /// with no flag. Calibration comes from the device's 2g data when the measure sensitivity
        /// is 2, and from its 6g data otherwise.
        /// </summary>
        public static string Export(string originFilePath, string destinationFile, HIDCom hidDevice, BackgroundWorker worker)
        {
            uint counter;
            short sensor_x, sensor_y, sensor_z;
            double progress;
            double ax, ay, az;

            int progressPercentage = 0, oldProgressPercentage = 0;

            uint counterTimeZero = 0;
            bool IsCounterTimerZeroed = false;

            string output = string.Empty;
            
            DEVICE_DATA metaData;

            try
            {
                if (hidDevice.Measure_Data.sensitivity == 2)
                {
                    metaData = hidDevice.Device_Data_2g;
                }
                else
                {
                    metaData = hidDevice.Device_Data_6g;
                }

                using (FileData org = new FileData(originFilePath, destinationFile, metaData, false))
                {
                    /////////////////
                    List<uint> InputTimestampsVector = new List<uint>();
                    List<double> InputSensorVector_X = new List<double>();
                    List<double> InputSensorVector_Y = new List<double>();
                    List<double> InputSensorVector_Z = new List<double>();

                    while (org.inputBinaryReader.BaseStream.Position < org.inputBinaryReader.BaseStream.Length)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }

                        counter = org.inputBinaryReader.ReadUInt32();
                        // The first record's tick becomes time zero, so "ticks" starts at 0: ticks
                        // 5000, 5010 and 5020 are stored as 0, 10 and 20.
                        if (!IsCounterTimerZeroed)
                        {
                            counterTimeZero = counter;
                            IsCounterTimerZeroed = true;
                        }
                        counter = counter - counterTimeZero;
                        sensor_x = org.inputBinaryReader.ReadInt16();
                        sensor_y = org.inputBinaryReader.ReadInt16();
                        sensor_z = org.inputBinaryReader.ReadInt16();

                        progress = org.inputBinaryReader.BaseStream.Position;
                        progress /= org.inputBinaryReader.BaseStream.Length;
                        progress *= 100.0;
                        ax = (sensor_x + org.deviceData.ax_offset) * org.deviceData.ax_gain;
                        ay = (sensor_y + org.deviceData.ay_offset) * org.deviceData.ay_gain;
                        az = (sensor_z + org.deviceData.az_offset) * org.deviceData.az_gain;

                        InputTimestampsVector.Add(counter);
                        InputSensorVector_X.Add(ax);
                        InputSensorVector_Y.Add(ay);
                        InputSensorVector_Z.Add(az);
                        progressPercentage = (int)progress;

                        if (progressPercentage > oldProgressPercentage)
                        {
                            worker.ReportProgress(progressPercentage);
                            oldProgressPercentage = progressPercentage;
                        }

                        // The lists hold only the rows actually read, so after a low-memory stop
                        // all four arrays still have equal length.
                        if (hasNotEnoughMemoryToContinueParsing())
                        {
                            output += "Export Incomplete (After " + progressPercentage + " %).\nNot Enough memory to write the whole file.\nPartial file is written.";
                            break;
                        }
                    }

                    if (!worker.CancellationPending)
                    {
                        worker.ReportProgress(101);

                        using (var ifile = new ILMatFile())
                        {
                            ifile.AddArray(ILMath.array(InputTimestampsVector.ToArray()), "ticks");
                            // Single-sensor variables are plain "ax", "ay" and "az", with no
                            // serial suffix.
                            ifile.AddArray(ILMath.array(InputSensorVector_X.ToArray()), "ax");
                            ifile.AddArray(ILMath.array(InputSensorVector_Y.ToArray()), "ay");
                            ifile.AddArray(ILMath.array(InputSensorVector_Z.ToArray()), "az");
                            ifile.Write(org.ouputStreamWriter.BaseStream);
                        }
                    }

                    //cleaning memory
                    InputTimestampsVector.Clear();
                    // Unlike ExportMerged, this cleanup also runs after a cancellation.
                    InputSensorVector_X.Clear();
                    InputSensorVector_Y.Clear();
                    InputSensorVector_Z.Clear();
                    InputTimestampsVector = null;
                    InputSensorVector_X = null;
                    InputSensorVector_Y = null;
                    InputSensorVector_Z = null;
                    GC.Collect();
                }
            }
            catch (Exception msg)
            {
                output += msg.Message;
                return output;
            }
            return output;          
        }

        /// <summary>
        /// Compares the managed heap with a share of free physical memory. With 8 GB available and
        /// the default 95, the limit is 7.6 GB. Multiplying before dividing matters, because 95 /
        /// 100 alone is 0 in integer arithmetic.
        /// </summary>
        private static bool hasNotEnoughMemoryToContinueParsing(int percentageMaxMemoryAllowed = 95)
        {
            long availMemory = Convert.ToInt64(new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory);
            availMemory = availMemory * percentageMaxMemoryAllowed / 100;
            // GetTotalMemory(false) returns the current estimate without forcing a collection
            // first.
            return System.GC.GetTotalMemory(false) >= availMemory;
        }
    }
}
