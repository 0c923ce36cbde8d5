/*
 * Converts a recorded binary acceleration file into a TDMS file with the NationalInstruments.Tdms
 * library. Each method deletes any existing output and builds one channel group named "Recovib
 * Data", holding a U32 ticks channel and float ax, ay and az channels. It then reads every record
 * into memory while reporting whole-percent progress, and only after that appends all data and
 * saves. Export reads single-device records calibrated with the 2g or 6g device data and shifts
 * ticks so the first is zero. ExportMerged reads multi-device frames into arrays sized by
 * numberOfLine, using per-device gains, offsets and status flags.
 */
using HID;
using NationalInstruments.Tdms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Exportation
{
    /// <summary>
    /// Has no fields; every channel, buffer and counter is local to one call, and nothing reaches
    /// the file until the reading loop has finished.
    /// </summary>
    public class ExportToLabView
    {
        /// <summary>
        /// Cette methode converti les données inscrites dans le fichier d'origine vers un fichier destination au format tdms
        /// </summary>
        /// <param name="originFilePath">Le chemin vers le fichier d'origine</param>
        /// <param name="destinationFile">Le nom du fichier de destination</param>
        /// <returns>La meaage avec le résultat de la convertion</returns>
        public static string ExportMerged(string originFilePath, string destinationFile, List<SetParam.GAIN_OFFSET> gOffsetP, List<string> serial, uint numberOfLine, BackgroundWorker worker)
        {
            // Frame layout: a 4-byte tick count, then for each device in serial order one flag
            // byte and three Int16 readings, 4 + 7 × n bytes in all, so two devices make 18-byte
            // frames. numberOfLine must be at least the number of frames, because each device's
            // arrays are allocated with that length and indexed by the frame counter.
            uint numeroTicks;
            short ax, ay, az;

            float aX = 0;
            float aY = 0;
            float aZ = 0;

            int percentInt = 0;
            int oldPercentInt = 0;
            // gOffsetP must hold a calibration for every serial, at the same index.
            int numberOfDevices = serial.Count();

            string message = string.Empty;

            try
            {
                using (FileData fData = new FileData(originFilePath, destinationFile, null))
                {
                    // Removes any file already at the output path, so TdmsFile is constructed on a
                    // path where no file exists.
                    if (File.Exists(fData.outputFilePath))
                    {
                        File.Delete(fData.outputFilePath);
                    }
                    // Counts the frames read. It is the slot index into every device's arrays and
                    // moves on once per frame, after all devices are stored.
                    uint numberOfTime = 0;
                    // The TdmsFile is disposed at the end of this block, whether or not Save was
                    // reached.
                    using (TdmsFile tdmsFile = new TdmsFile(fData.outputFilePath, new TdmsFileOptions()))
                    {
                        List<TdmsChannel> axChannel = new List<TdmsChannel>();
                        List<TdmsChannel> ayChannel = new List<TdmsChannel>();
                        List<TdmsChannel> azChannel = new List<TdmsChannel>();

                        // Only one ticks channel is made, because a frame carries a single tick
                        // count shared by all its devices.
                        TdmsChannel tickChannel = new TdmsChannel("ticks", TdmsDataType.U32);
                        for (int i = 0; i < numberOfDevices; i++)
                        {
                            // Channel names join the axis and the serial with no separator, for
                            // example axA, ayA and azA for serial A.
                            TdmsChannel axC = new TdmsChannel("ax" + serial[i], TdmsDataType.Float);
                            TdmsChannel ayC = new TdmsChannel("ay" + serial[i], TdmsDataType.Float);
                            TdmsChannel azC = new TdmsChannel("az" + serial[i], TdmsDataType.Float);

                            axChannel.Add(axC);
                            ayChannel.Add(ayC);
                            azChannel.Add(azC);
                        }

                        TdmsChannelGroup group = new TdmsChannelGroup("Recovib Data");
                        tdmsFile.AddChannelGroup(group);

                        // Resulting channel order in the group: ticks, then ax, ay, az of device
                        // 0, then those of device 1, and so on.
                        group.AddChannel(tickChannel);
                        for (int i = 0; i < numberOfDevices; i++)
                        {
                            group.AddChannel(axChannel[i]);
                            group.AddChannel(ayChannel[i]);
                            group.AddChannel(azChannel[i]);
                        }

                        // ticks grows by one per frame, while the float arrays are fixed at
                        // numberOfLine slots per device. Slots after the last frame read keep
                        // their default 0 and are appended with the rest.
                        List<uint> ticks = new List<uint>();
                        float[][] channelx = new float[numberOfDevices][];
                        float[][] channely = new float[numberOfDevices][];
                        float[][] channelz = new float[numberOfDevices][];
                        for(int j = 0; j < numberOfDevices; j++)
                        {
                            channelx[j] = new float[numberOfLine];
                            channely[j] = new float[numberOfLine];
                            channelz[j] = new float[numberOfLine];
                        }

                        while (fData.inputBinaryReader.BaseStream.Position < fData.inputBinaryReader.BaseStream.Length)
                        {
                            // Cancellation is checked between frames only, so the arrays never
                            // hold a partly read frame.
                            if (worker.CancellationPending)
                            {
                                break;
                            }

                            for (int i = 0; i < numberOfDevices; i++)
                            {
                                // Only the first device's block starts with the 4-byte tick count;
                                // later devices start straight at the flag byte.
                                if (i == 0)
                                {
                                    // Read data directly from buffer, 4 bytes + 1 byte + 6 bytes = 11 bytes
                                    numeroTicks = fData.inputBinaryReader.ReadUInt32();
                                    // The flag is local to each device's block; nothing carries it
                                    // from one device to the next.
                                    byte flag = fData.inputBinaryReader.ReadByte();
                                    ax = fData.inputBinaryReader.ReadInt16();
                                    ay = fData.inputBinaryReader.ReadInt16();
                                    az = fData.inputBinaryReader.ReadInt16();

                                    // Flag 0 gives calibrated values, for example (100 + -20)
                                    // * 0.5 = 40. Flag 1 gives zeros. Any other value keeps
                                    // the device's previous sample's values, zeros in the first frame.
                                    if (flag == 0)
                                    {
                                        aX = (ax + gOffsetP[i].ax_offset) * gOffsetP[i].ax_gain;
                                        aY = (ay + gOffsetP[i].ay_offset) * gOffsetP[i].ay_gain;
                                        aZ = (az + gOffsetP[i].az_offset) * gOffsetP[i].az_gain;
                                    }
                                    else if (flag == 1)
                                    {
                                        aX = 0;
                                        aY = 0;
                                        aZ = 0;
                                    }
                                    else
                                    {
                                        // numberOfTime - 1 is this device's slot in the previous
                                        // frame. The guard matters because numberOfTime is a uint:
                                        // at 0, subtracting 1 would give 4294967295, far beyond
                                        // the array.
                                        aX = numberOfTime > 0 ? channelx[i][numberOfTime - 1] : 0;
                                        aY = numberOfTime > 0 ? channely[i][numberOfTime - 1] : 0;
                                        aZ = numberOfTime > 0 ? channelz[i][numberOfTime - 1] : 0;
                                    }

                                    // Ticks are added only for device 0, so the list gains exactly
                                    // one entry per frame.
                                    ticks.Add(numeroTicks);
                                    channelx[i][numberOfTime] = aX;
                                    channely[i][numberOfTime] = aY;
                                    channelz[i][numberOfTime] = aZ;
                                }
                                else
                                {
                                    // Blocks after the first carry no tick count: 1 flag byte and
                                    // 6 bytes of readings.
                                    byte flag = fData.inputBinaryReader.ReadByte();
                                    ax = fData.inputBinaryReader.ReadInt16();
                                    ay = fData.inputBinaryReader.ReadInt16();
                                    az = fData.inputBinaryReader.ReadInt16();

                                    if (flag == 0)
                                    {
                                        aX = (ax + gOffsetP[i].ax_offset) * gOffsetP[i].ax_gain;
                                        aY = (ay + gOffsetP[i].ay_offset) * gOffsetP[i].ay_gain;
                                        aZ = (az + gOffsetP[i].az_offset) * gOffsetP[i].az_gain;
                                    }
                                    else if (flag == 1)
                                    {
                                        aX = 0;
                                        aY = 0;
                                        aZ = 0;
                                    }
                                    else
                                    {
                                        // The fallback reads from this device's own arrays, so one
                                        // device never takes over another device's values.
                                        aX = numberOfTime > 0 ? channelx[i][numberOfTime - 1] : 0;
                                        aY = numberOfTime > 0 ? channely[i][numberOfTime - 1] : 0;
                                        aZ = numberOfTime > 0 ? channelz[i][numberOfTime - 1] : 0;
                                    }

                                    channelx[i][numberOfTime] = aX;
                                    channely[i][numberOfTime] = aY;
                                    channelz[i][numberOfTime] = aZ;

                                }
                            }
                            // Advanced only after every device of the frame is stored, so all
                            // devices of one frame share the same slot.
                            numberOfTime++;
                            // Progress is input bytes consumed over total, truncated: 900 of 1800
                            // bytes gives 50.
                            double position = fData.inputBinaryReader.BaseStream.Position;
                            position /= fData.inputBinaryReader.BaseStream.Length;
                            position *= 100;
                            percentInt = (int)position;
                            if (percentInt > oldPercentInt)
                            {
                                // Percentage storage: if an event is raised when the new percentage is equal to the old one, 
                                // it would be useless because RunWorkerCompleted would be called
                                worker.ReportProgress(percentInt);
                                oldPercentInt = percentInt;
                            }
                        }
                        // A run broken by cancellation still has CancellationPending set here, so
                        // nothing is appended and Save is never called.
                        if (!worker.CancellationPending)
                        {
                            // 101 lies above the 0 to 100 reading progress and is sent just before
                            // the channels are filled and saved.
                            worker.ReportProgress(101);
                            // Each channel receives all of its data in one AppendData call. The
                            // ticks array has one value per frame read, while each float array has
                            // numberOfLine values.
                            tickChannel.AppendData<uint>(ticks.ToArray());
                            for (int i = 0; i < numberOfDevices; i++)
                            {
                                axChannel[i].AppendData<float>(channelx[i]);
                                ayChannel[i].AppendData<float>(channely[i]);
                                azChannel[i].AppendData<float>(channelz[i]);
                            }

                            // Save is the only step that writes the collected data to the TDMS
                            // file.
                            tdmsFile.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, including an index past numberOfLine or a partial trailing frame,
                // ends the export, and its message is the result; an empty string means the loop
                // ended or was cancelled.
                message += ex.Message;
                return message;
            }

            return message;
        }

        /// <summary>
        /// Cette methode converti les données inscrites dans le fichier d'origine vers un fichier destination au format tdms
        /// </summary>
        /// <param name="originFilePath">Le chemin vers le fichier d'origine</param>
        /// <param name="destinationFile">Le nom du fichier de destination</param>
        /// <returns>La meaage avec le résultat de la convertion</returns>
        public static string Export(string originFilePath, string destinationFile, HIDCom hidDevice, BackgroundWorker worker)
        {
            // Reads 10-byte single-device records (a UInt32 tick count and three Int16 readings)
            // into one ticks channel and unsuffixed ax, ay and az channels.
            uint numeroTicks;
            short ax, ay, az;
            float aX, aY, aZ;
            int percentInt = 0;
            int oldPercentInt = 0;
            // These hold the first record's tick count, so every stored tick is relative to it.
            uint beginningTicks = 0;
            bool firstEntry = false;

            string message = string.Empty;

            try
            {
                DEVICE_DATA deviceData;
                // Sensitivity 2 selects the 2g calibration; any other value selects the 6g one.
                if (hidDevice.Measure_Data.sensitivity == 2)
                {
                    deviceData = hidDevice.Device_Data_2g;
                }
                else
                {
                    deviceData = hidDevice.Device_Data_6g;
                }

                using (FileData fData = new FileData(originFilePath, destinationFile, deviceData, null))
                {
                    // Clears the output path before the TdmsFile is constructed on it, as in
                    // ExportMerged.
                    if (File.Exists(fData.outputFilePath))
                    {
                        File.Delete(fData.outputFilePath);
                    }
                    using (TdmsFile tdmsFile = new TdmsFile(fData.outputFilePath, new TdmsFileOptions()))
                    {
                        TdmsChannel tickChannel = new TdmsChannel("ticks", TdmsDataType.U32);
                        TdmsChannel axChannel = new TdmsChannel("ax", TdmsDataType.Float);
                        TdmsChannel ayChannel = new TdmsChannel("ay", TdmsDataType.Float);
                        TdmsChannel azChannel = new TdmsChannel("az", TdmsDataType.Float);
                        TdmsChannelGroup group = new TdmsChannelGroup("Recovib Data");
                        tdmsFile.AddChannelGroup(group);

                        group.AddChannel(tickChannel);
                        group.AddChannel(axChannel);
                        group.AddChannel(ayChannel);
                        group.AddChannel(azChannel);

                        // These lists grow with every record, so memory use is proportional to the
                        // input size until Save.
                        List<uint> ticks = new List<uint>();
                        List<float> axes = new List<float>();
                        List<float> ayes = new List<float>();
                        List<float> azes = new List<float>();

                        // Loop through every lines of the binary file
                        while (fData.inputBinaryReader.BaseStream.Position < fData.inputBinaryReader.BaseStream.Length)
                        {
                            if (worker.CancellationPending)
                            {
                                break;
                            }

                            // Read data directly from buffer, 4 bytes + 6 bytes = 10 bytes
                            numeroTicks = fData.inputBinaryReader.ReadUInt32();
                            // Example: a first record at 5000 becomes 0, and the next at 5010
                            // becomes 10. The subtraction is on uint, so in an unchecked context a
                            // smaller later count wraps: 4 - 4294967290 gives 10.
                            if (!firstEntry)
                            {
                                beginningTicks = numeroTicks;
                                firstEntry = true;
                            }
                            numeroTicks -= beginningTicks;
                            ax = fData.inputBinaryReader.ReadInt16();
                            ay = fData.inputBinaryReader.ReadInt16();
                            az = fData.inputBinaryReader.ReadInt16();

                            // Single-device frames have no flag byte, so every sample is
                            // calibrated.
                            aX = (ax + fData.deviceData.ax_offset) * fData.deviceData.ax_gain;
                            aY = (ay + fData.deviceData.ay_offset) * fData.deviceData.ay_gain;
                            aZ = (az + fData.deviceData.az_offset) * fData.deviceData.az_gain;

                            ticks.Add(numeroTicks);
                            axes.Add(aX);
                            ayes.Add(aY);
                            azes.Add(aZ);

                            // Measured after the record is read, so the final complete record
                            // reports 100.
                            double position = fData.inputBinaryReader.BaseStream.Position;
                            position /= fData.inputBinaryReader.BaseStream.Length;
                            position *= 100;
                            percentInt = (int)position;
                            if (percentInt > oldPercentInt)
                            {
                                // Percentage storage: if an event is raised when the new percentage is equal to the old one, 
                                // it would be useless because RunWorkerCompleted would be called
                                worker.ReportProgress(percentInt);
                                oldPercentInt = percentInt;
                            }

                        }
                        // After a cancelled loop, the collected lists are discarded and no data is
                        // saved.
                        if (!worker.CancellationPending)
                        {
                            // Signals the save phase with a value outside the 0 to 100 reading
                            // range.
                            worker.ReportProgress(101);
                            // ToArray copies each list into the array form AppendData takes; all
                            // four arrays have one entry per record read.
                            tickChannel.AppendData<uint>(ticks.ToArray());
                            axChannel.AppendData<float>(axes.ToArray());
                            ayChannel.AppendData<float>(ayes.ToArray());
                            azChannel.AppendData<float>(azes.ToArray());


                            // Save writes the group and its four channels to the file.
                            tdmsFile.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception's message becomes the result, so an empty string means no
                // exception occurred.
                message += ex.Message;
                return message;
            }
            return message;
        }
    }
}
