using HID;
using System;
using System.ComponentModel;
using System.Text;

namespace Exportation
{
    public class ExportToMAT5UsingNoDLL
    {
        /// <summary>
        /// Cette methode converti les données inscrites dans le fichier d'origine vers un fichier destination au format mat
        /// </summary>
        /// <param name="originFilePath">Le chemin vers le fichier d'origine</param>
        /// <param name="destinationFile">Le nom du fichier de destination</param>
        /// <returns>La meaage avec le résultat de la convertion</returns>
        public static string Export(string originFilePath, string destinationFile, HIDCom hidDevice, BackgroundWorker worker)
        {
            uint numeroTicks;
            short ax, ay, az;
            float aX, aY, aZ;
            int percentInt = 0;
            int oldPercentInt = 0;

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

                // The true flag makes FileData provide a binary writer, outputBinaryWrite, instead
                // of a text writer.
                using (FileData fData = new FileData(originFilePath, destinationFile, deviceData, true))
                {
                    // MAT 5.0 header, just to complete the full 128 bytes
                    byte[] matLabHeader = CreateMatlab5Header();
                    fData.outputBinaryWrite.Write(matLabHeader);

                    // Loop through every lines of the binary file
                    while (fData.inputBinaryReader.BaseStream.Position < fData.inputBinaryReader.BaseStream.Length)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }
                        // Read data directly from buffer, 4 bytes + 6 bytes = 10 bytes
                        numeroTicks = fData.inputBinaryReader.ReadUInt32();
                        ax = fData.inputBinaryReader.ReadInt16();
                        ay = fData.inputBinaryReader.ReadInt16();
                        az = fData.inputBinaryReader.ReadInt16();

                        double position = fData.inputBinaryReader.BaseStream.Position;
                        position /= fData.inputBinaryReader.BaseStream.Length;
                        position *= 100;

                        aX = (ax + fData.deviceData.ax_offset) * fData.deviceData.ax_gain;
                        aY = (ay + fData.deviceData.ay_offset) * fData.deviceData.ay_gain;
                        aZ = (az + fData.deviceData.az_offset) * fData.deviceData.az_gain;

                        fData.outputBinaryWrite.Write(convertToByteArray(numeroTicks, 6));
                        fData.outputBinaryWrite.Write(convertToByteArray(aX, 7));
                        fData.outputBinaryWrite.Write(convertToByteArray(aY, 7));
                        fData.outputBinaryWrite.Write(convertToByteArray(aZ, 7));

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
        /// Creer le header pour le format mat file
        /// </summary>
        /// <returns>le tableau avec le header</returns>
        private static byte[] CreateMatlab5Header()
        {
            // The RFC1123 date is part of the descriptive text, so the output differs between runs
            // even for the same input.
            string dataHeader = @"MATLAB 5.0 MAT-file, Platform: Win32NT, Created on: " + DateTime.Now.ToString("R");
            byte[] textData = Encoding.UTF8.GetBytes(dataHeader.ToCharArray(), 0, dataHeader.Length);
            byte[] header = new byte[128];

            // Bytes 0 to 123 are the text field. Text longer than 124 bytes is cut, and shorter
            // text is padded with zeros.
            for (int i = 0; i < 124; i++)
            {
                if (i < textData.Length)
                {
                    header[i] = textData[i];
                }
                else
                {
                    header[i] = 0;
                }
            }

            // Version 0x0100 and endian indicator "MI", both written little-endian like the data
            header[124] = 0x00;
            header[125] = 0x01;
            header[126] = Convert.ToByte('I');
            header[127] = Convert.ToByte('M');

            return header;
        }

        /// <summary>
        /// Cette methode permet de convertir les données vers un type de variable mat file et dans le format du type byte[]
        /// </summary>
        /// <param name="elementToConvert">la variable que l'on veut convertir</param>
        /// <param name="type">le type de convertion</param>
        /// <returns>Le tableau de byte contenant les données convertis en format mat</returns>
        private static byte[] convertToByteArray(object elementToConvert, int type)
        {
            Byte[] byteArray = new Byte[8];

            // Small data element tag, little-endian: the type in bytes 0-1, the 4 data bytes in 2-3
            byteArray[2] = Convert.ToByte(4);

            // Which type of data ? 6 = uint, 7 = float 4 bytes
            byteArray[0] = Convert.ToByte(type);

            // convert it in array of bytes
            byte[] convertedElement;
            if (type == 6)
            {
                // The unbox cast needs an exact uint, and the float branch needs an exact float,
                // or it throws InvalidCastException.
                convertedElement = BitConverter.GetBytes((uint)elementToConvert);
            }
            else
            {
                convertedElement = BitConverter.GetBytes((float)elementToConvert);

            }

            // Copy into MXstruct
            byteArray[4] = convertedElement[0];
            byteArray[5] = convertedElement[1];
            byteArray[6] = convertedElement[2];
            byteArray[7] = convertedElement[3];

            return byteArray;
        }
    }
}
