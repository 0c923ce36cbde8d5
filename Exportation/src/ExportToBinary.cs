/*
 * Converts raw binary acceleration recordings into calibrated fixed-point binary output, reading
 * and writing through a FileData pair of streams and reporting percent progress to a
 * BackgroundWorker. ExportMerged walks interleaved frames from several devices, applies each
 * device's offset and gain, scales by that device's factor and then writes a text file describing
 * the output layout. Export handles one device, rebases ticks to the first record and scales by
 * 512. Both stop early when cancellation is requested and return an empty string on success or
 * cancellation, or the exception message on failure.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using HID;

#endregion

namespace Exportation
{
    public class ExportToBinary {
        /// <summary>
        /// gOffsetP, serial and qFileInit are indexed by device position, so each must hold at
        /// least serial.Count entries, in the order the devices appear within a frame.
        /// </summary>
        public static string ExportMerged(string originFilePath, string destinationFile, List<SetParam.GAIN_OFFSET> gOffsetP,
            List<string> serial, string ouputMetaData, List<double> qFileInit, BackgroundWorker worker) {
            var tick = 0U;
            Int16 ax = 0;
            Int16 ay = 0;
            Int16 az = 0;

            var progress_rateTmp = 0.0;
            float XaxisValueTmp = 0;
            float YaxisValueTmp = 0;
            float ZaxisValueTmp = 0;

            int progress_int = 0;
            var progress_int_prev = 0;

            // Each input frame holds one record per device, so this count fixes the frame size:
            // with two devices a frame is 11 + 7 = 18 bytes in and 10 + 6 = 16 bytes out.
            int numberOfDevices = serial.Count();

            string ret = string.Empty;
            try {
                //Read infile recovib2, process data and write outfile recovib1
                using (var fileData = new FileData(originFilePath, destinationFile, true)) {
                    /////////////////////////////////
                    // Processing the input file and writing the output
                    /////////////////////////////////
                    while (fileData.inputBinaryReader.BaseStream.Position < fileData.inputBinaryReader.BaseStream.Length) {
                        // Checked once per frame, so a requested cancel lets the current frame
                        // finish; the loop then exits normally and the metadata file below is
                        // still written.
                        if (worker.CancellationPending) break;
                        for (int i = 0; i < numberOfDevices; i++) {
                            // Only the first device's record starts with the 32-bit tick, and that
                            // tick is written once per frame, ahead of every device's axes.
                            if (i == 0) {
                                tick = fileData.inputBinaryReader.ReadUInt32();
                                byte flag = fileData.inputBinaryReader.ReadByte();
                                ax = fileData.inputBinaryReader.ReadInt16();
                                ay = fileData.inputBinaryReader.ReadInt16();
                                az = fileData.inputBinaryReader.ReadInt16();

                                // Flag 0 marks a sample that gets calibrated, and flag 1 writes
                                // zeros; any other flag value leaves the previous calibrated
                                // values in place.
                                if (flag == 0) {
                                    // The offset is added before the gain is applied: ax 100 with
                                    // offset -4 and gain 0.01 gives 0.96.
                                    XaxisValueTmp = (ax + gOffsetP[i].ax_offset)*gOffsetP[i].ax_gain;
                                    YaxisValueTmp = (ay + gOffsetP[i].ay_offset)*gOffsetP[i].ay_gain;
                                    ZaxisValueTmp = (az + gOffsetP[i].az_offset)*gOffsetP[i].az_gain;
                                } else if (flag == 1) {
                                    XaxisValueTmp = 0;
                                    YaxisValueTmp = 0;
                                    ZaxisValueTmp = 0;
                                }
                                // Multiplying by the device's factor and rounding gives fixed
                                // point; with 512, the 0.96 above becomes 491.52, which rounds to
                                // 492.
                                ax = (short) Math.Round(XaxisValueTmp*qFileInit[i]);
                                ay = (short) Math.Round(YaxisValueTmp*qFileInit[i]);
                                az = (short) Math.Round(ZaxisValueTmp*qFileInit[i]);

                                fileData.outputBinaryWrite.Write(tick);
                                fileData.outputBinaryWrite.Write(ax);
                                fileData.outputBinaryWrite.Write(ay);
                                fileData.outputBinaryWrite.Write(az);
                            } else {
                                // Records after the first device carry no tick, only the flag and
                                // three Int16 values, 7 bytes in all.
                                byte flag = fileData.inputBinaryReader.ReadByte();
                                ax = fileData.inputBinaryReader.ReadInt16();
                                ay = fileData.inputBinaryReader.ReadInt16();
                                az = fileData.inputBinaryReader.ReadInt16();

                                if (flag == 0) {
                                    XaxisValueTmp = (ax + gOffsetP[i].ax_offset) * gOffsetP[i].ax_gain;
                                    YaxisValueTmp = (ay + gOffsetP[i].ay_offset) * gOffsetP[i].ay_gain;
                                    ZaxisValueTmp = (az + gOffsetP[i].az_offset) * gOffsetP[i].az_gain;
                                } else if (flag == 1) {
                                    XaxisValueTmp = 0;
                                    YaxisValueTmp = 0;
                                    ZaxisValueTmp = 0;
                                }
                                ax = (short) Math.Round(XaxisValueTmp*qFileInit[i]);
                                ay = (short) Math.Round(YaxisValueTmp*qFileInit[i]);
                                az = (short) Math.Round(ZaxisValueTmp*qFileInit[i]);

                                fileData.outputBinaryWrite.Write(ax);
                                fileData.outputBinaryWrite.Write(ay);
                                fileData.outputBinaryWrite.Write(az);
                            }

                            //Print the remaining file size
                            progress_rateTmp = fileData.inputBinaryReader.BaseStream.Position;
                            // Progress is the fraction of input bytes consumed, recomputed after
                            // each device record but reported only once per frame.
                            progress_rateTmp /= fileData.inputBinaryReader.BaseStream.Length;
                            progress_rateTmp *= 100;
                        }

                        progress_int = (int) progress_rateTmp;
                        // Reporting only when the whole percent rises limits the calls to at most
                        // about 100 per export.
                        if (progress_int > progress_int_prev) {
                            worker.ReportProgress(progress_int);
                            progress_int_prev = progress_int;
                        }
                    }
                }
                // The layout text is written only after the binary file completes.
                var fileStreamMetaData = new FileStream(ouputMetaData, FileMode.Create, FileAccess.Write);
                // The text lists the output record layout: the tick, then three axes per device,
                // each labelled with the device's serial number and Q format.
                StreamWriter ouputMetaDataStreamWriter = new StreamWriter(fileStreamMetaData);
                //Write __Data.txt meta-data file

                string qVal = string.Empty;
                ouputMetaDataStreamWriter.Write("File structure: \r\n\t");
                ouputMetaDataStreamWriter.Write("- Uint32     tick \r\n\t");

                for (int i = 0; i < numberOfDevices; i++) {
                    // The Q format follows the scale factor: 512 is 2^9, so nine fractional bits
                    // give Q6.9, 128 gives Q8.7 and 16 gives Q11.4. Any other factor keeps the
                    // previous device's label, or an empty one for the first device.
                    if (qFileInit[i] == 512d) qVal = "Q6.9";
                    if (qFileInit[i] == 128d) qVal = "Q8.7";
                    if (qFileInit[i] == 16d) qVal = "Q11.4";
                    ouputMetaDataStreamWriter.Write("- Int16      ax #" + serial[i] + " (" + qVal + ") \r\n\t");
                    ouputMetaDataStreamWriter.Write("- Int16      ay #" + serial[i] + " (" + qVal + ") \r\n\t");
                    ouputMetaDataStreamWriter.Write("- Int16      az #" + serial[i] + " (" + qVal + ") \r\n\t");
                    ouputMetaDataStreamWriter.Write("----------------------------------------------------------\r\n\t");
                }
                ouputMetaDataStreamWriter.Write("For more information,  please read the documentation from Zalsatix Dynamics SA\r\n\t");
                ouputMetaDataStreamWriter.Write("http://zalsatix-dynamics.example/\r\n\t");
                ouputMetaDataStreamWriter.Close();
            } catch (Exception ex) {
                // Any failure, including a truncated input whose last read hits the end of the
                // stream, comes back as the message string instead of propagating.
                ret += ex.Message;
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Single-device conversion: 10-byte records made of a UInt32 tick and three Int16 axes are
        /// read and written with that same layout.
        /// </summary>
        public static string Export(string originFilePath, string destinationFile, HIDCom hidDevice, BackgroundWorker worker) {
            var tick = 0U;
            Int16 ax = 0;
            Int16 ay = 0;
            Int16 az = 0;

            var progress_rateTmp = 0.0;
            float XaxisValueTmp = 0;
            float YaxisValueTmp = 0;
            float ZaxisValueTmp = 0;

            int progress_int = 0;
            var progress_int_prev = 0;
            uint id = 0;
            bool isFirst = false;

            string ret = string.Empty;

            try {
                HID.DEVICE_DATA deviceData;
                // Sensitivity 2 selects the 2g calibration; any other value falls back to the 6g
                // one.
                if (hidDevice.Measure_Data.sensitivity == 2) {
                    deviceData = hidDevice.Device_Data_2g;
                }else {
                    deviceData = hidDevice.Device_Data_6g;
                }
                //Read infile recovib2, process data and write outfile recovib1
                using (var fileData = new FileData(originFilePath, destinationFile, deviceData, true)) {

                    /////////////////////////////////
                    // Processing the input file and writing the output
                    /////////////////////////////////
                    while (fileData.inputBinaryReader.BaseStream.Position < fileData.inputBinaryReader.BaseStream.Length) {
                        if (worker.CancellationPending) break;

                        tick = fileData.inputBinaryReader.ReadUInt32();

                        // The first tick becomes the origin, so output ticks start at 0: input
                        // ticks 1000 and 1010 become 0 and 10.
                        if (!isFirst) {
                            id = tick;
                            isFirst = true;
                        }
                        tick -= id;

                        ax = fileData.inputBinaryReader.ReadInt16();
                        ay = fileData.inputBinaryReader.ReadInt16();
                        az = fileData.inputBinaryReader.ReadInt16();
                        progress_rateTmp = fileData.inputBinaryReader.BaseStream.Position;
                        progress_rateTmp /= fileData.inputBinaryReader.BaseStream.Length;
                        progress_rateTmp *= 100;

                        XaxisValueTmp = (ax + fileData.deviceData.ax_offset) *fileData.deviceData.ax_gain;
                        YaxisValueTmp = (ay + fileData.deviceData.ay_offset) * fileData.deviceData.ay_gain;
                        ZaxisValueTmp = (az + fileData.deviceData.az_offset) * fileData.deviceData.az_gain;

                        // Scaling by 512 gives the Q6.9 layout, but this cast truncates toward
                        // zero instead of rounding, so 491.52 becomes 491.
                        ax = (short)(XaxisValueTmp*512);
                        ay = (short)(YaxisValueTmp*512);
                        az = (short)(ZaxisValueTmp*512);

                        fileData.outputBinaryWrite.Write(tick);
                        fileData.outputBinaryWrite.Write(ax);
                        fileData.outputBinaryWrite.Write(ay);
                        fileData.outputBinaryWrite.Write(az);

                        //Display progress
                        progress_int = (int)progress_rateTmp;
                        if (progress_int > progress_int_prev) {
                            worker.ReportProgress(progress_int);
                            progress_int_prev = progress_int;
                        }

                    }
                }
            } catch (Exception ex) {
                ret += ex.Message;
                return ret;
            }
            return ret;
        }
    }
}
