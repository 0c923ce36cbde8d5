using HID;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Exportation
{
    /// <summary>
    /// Writes recordings as tab-separated text with a header row and one CRLF-terminated line per
    /// frame.
    /// </summary>
    public class ExportToText
    {
        /// <summary>
        /// Cette methode converti les données inscrites dans le fichier d'origine vers un fichier destination au format texte
        /// </summary>
        /// <param name="originFilePath">Le chemin vers le fichier d'origine</param>
        /// <param name="destinationFile">Le nom du fichier de destination</param>
        /// <returns>La meaage avec le résultat de la convertion</returns>
        public static string ExportMerged(string originFilePath, string destinationFile, List<SetParam.GAIN_OFFSET> gOffsetP, List<string> serial, BackgroundWorker worker, CultureInfo culture)
        {
            uint numeroTicks = 0;
            short ax = 0, ay = 0, az = 0;

            float aX = 0;
            float aY = 0;
            float aZ = 0;
            int percentInt = 0;
            int oldPercentInt = 0;

            string message = string.Empty;

            byte flag = 0;
            int numberOfDevices = serial.Count();

            try
            {
                // False makes FileData open a text writer. A cancelled export leaves a partial file
                // with the rows already written.
                using (FileData fData = new FileData(originFilePath, destinationFile, false))
                {
                    // Write header
                    fData.ouputStreamWriter.Write("ticks" + "\t");

                    for (int i = 0; i < numberOfDevices; i++)
                    {
                        // The last device's az column ends the header line, so the header column
                        // count matches each row.
                        if (numberOfDevices - 1 == i)
                        {
                            fData.ouputStreamWriter.Write("ax_" + serial[i] + "\t");
                            fData.ouputStreamWriter.Write("ay_" + serial[i] + "\t");
                            fData.ouputStreamWriter.Write("az_" + serial[i] + "\r\n");
                        }
                        else
                        {
                            fData.ouputStreamWriter.Write("ax_" + serial[i] + "\t");
                            fData.ouputStreamWriter.Write("ay_" + serial[i] + "\t");
                            fData.ouputStreamWriter.Write("az_" + serial[i] + "\t");
                        }
                    }

                    // Loop through every lines of the binary file
                    while (fData.inputBinaryReader.BaseStream.Position < fData.inputBinaryReader.BaseStream.Length)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }

                        for (int i = 0; i < numberOfDevices; i++)
                        {
                            // Only the first device's block carries the tick count, so it is the
                            // only one that writes the ticks column.
                            if (i == 0)
                            {
                                // Read data directly from buffer, 4 bytes + 1 byte + 6 bytes = 11 bytes
                                numeroTicks = fData.inputBinaryReader.ReadUInt32();
                                flag = fData.inputBinaryReader.ReadByte();
                                ax = fData.inputBinaryReader.ReadInt16();
                                ay = fData.inputBinaryReader.ReadInt16();
                                az = fData.inputBinaryReader.ReadInt16();

                                // Any flag other than 0 or 1 repeats the previous device's
                                // values, because aX, aY and aZ are shared across the loop.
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

                                fData.ouputStreamWriter.Write(numeroTicks.ToString(culture) + "\t");
                                fData.ouputStreamWriter.Write(aX.ToString("F3", culture) + "\t");
                                fData.ouputStreamWriter.Write(aY.ToString("F3", culture) + "\t");

                                // With one device the first block also ends the row; otherwise the
                                // last device's block ends it.
                                if (numberOfDevices == 1)
                                {
                                    fData.ouputStreamWriter.Write(aZ.ToString("F3", culture) + "\r\n");
                                }
                                else
                                {
                                    fData.ouputStreamWriter.Write(aZ.ToString("F3", culture) + "\t");
                                }
                            }
                            else
                            {
                                flag = fData.inputBinaryReader.ReadByte();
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

                                fData.ouputStreamWriter.Write(aX.ToString("F3", culture) + "\t");
                                fData.ouputStreamWriter.Write(aY.ToString("F3", culture) + "\t");

                                if (numberOfDevices - 1 == i)
                                {
                                    fData.ouputStreamWriter.Write(aZ.ToString("F3", culture) + "\r\n");
                                }
                                else
                                {
                                    fData.ouputStreamWriter.Write(aZ.ToString("F3", culture) + "\t");
                                }
                            }
                        }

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
                }
            }
            catch (Exception ex)
            {
                message += ex.Message;
                return message;
            }

            return message;
        }


        /// <summary>
        /// Cette methode converti les données inscrites dans le fichier d'origine vers un fichier destination au format texte
        /// </summary>
        /// <param name="originFilePath">Le chemin vers le fichier d'origine</param>
        /// <param name="destinationFile">Le nom du fichier de destination</param>
        /// <returns>La meaage avec le résultat de la convertion</returns>
        public static string Export(string originFilePath, string destinationFile, HIDCom hidDevice, BackgroundWorker worker, CultureInfo culture)
        {
            uint numeroTicks;
            short ax, ay, az;

            float aX, aY, aZ;
            int percentInt = 0;
            int oldPercentInt = 0;
            uint beginningTicks = 0;
            bool firstEntry = false;

            string message = string.Empty;

            try
            {
                DEVICE_DATA deviceData;
                if (hidDevice.Measure_Data.sensitivity == 2)
                {
                    deviceData = hidDevice.Device_Data_2g;
                }
                else
                {
                    deviceData = hidDevice.Device_Data_6g;
                }

                using (FileData fData = new FileData(originFilePath, destinationFile, deviceData, false))
                {
                    // Write headers
                    fData.ouputStreamWriter.Write("ticks\tax\tay\taz\r\n");

                    // Loop through every lines of the binary file
                    while (fData.inputBinaryReader.BaseStream.Position < fData.inputBinaryReader.BaseStream.Length)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }

                        // Read data directly from buffer, 4 bytes + 6 bytes = 10 bytes
                        numeroTicks = fData.inputBinaryReader.ReadUInt32();
                        if (!firstEntry)
                        {
                            beginningTicks = numeroTicks;
                            firstEntry = true;
                        }
                        // Rebases ticks so the first row is 0. Unsigned arithmetic wraps if the
                        // counter is lower than the first value.
                        numeroTicks -= beginningTicks;
                        ax = fData.inputBinaryReader.ReadInt16();
                        ay = fData.inputBinaryReader.ReadInt16();
                        az = fData.inputBinaryReader.ReadInt16();

                        // The position is read right after the 10-byte frame, so the final frame
                        // gives exactly 100.
                        double position = fData.inputBinaryReader.BaseStream.Position;
                        position /= fData.inputBinaryReader.BaseStream.Length;
                        position *= 100;

                        aX = (ax + fData.deviceData.ax_offset) * fData.deviceData.ax_gain;
                        aY = (ay + fData.deviceData.ay_offset) * fData.deviceData.ay_gain;
                        aZ = (az + fData.deviceData.az_offset) * fData.deviceData.az_gain;

                        fData.ouputStreamWriter.Write(numeroTicks.ToString(culture) + "\t");
                        fData.ouputStreamWriter.Write(aX.ToString("R", culture) + "\t");
                        fData.ouputStreamWriter.Write(aY.ToString("R", culture) + "\t");
                        fData.ouputStreamWriter.Write(aZ.ToString("R", culture) + "\r\n");

                        percentInt = (int)position;

                        if (percentInt > oldPercentInt)
                        {
                            // Percentage storage: if an event is raised when the new percentage is equal to the old one, 
                            // it would be useless because RunWorkerCompleted would be called
                            worker.ReportProgress(percentInt);
                            oldPercentInt = percentInt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                message += ex.Message;
                return message;
            }

            return message;
        }
    }
}
