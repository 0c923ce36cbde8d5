/*
 * Turns a merged multi-sensor binary into audio, writing each axis of each sensor as its own mono
 * WAV file. ExportMerged parses the rows into per-sensor float arrays and fills flagged entries
 * with zeros or the previous value. butterWorthHP then high-pass filters each axis set and scales
 * it into [−1, 1] with that sensor's wavConfigurationG entry. NAudio writes the scaled arrays,
 * three files per serial. A cancel skips all output, and errors come back as the returned message,
 * which is empty on success.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using System.ComponentModel;
using System.Linq;

namespace Exportation
{
    public class ExportToWav
    {
        /// <summary>
        /// The input layout is the same merged row format read by the MAT export. numberOfLine
        /// sizes every array and must cover the row count, and wavConfigurationG needs one entry
        /// per sensor.
        /// </summary>
        public static string ExportMerged(string originFilePath, string destinationFile, List<SetParam.GAIN_OFFSET> gOffsetP, List<string> serial, uint numberOfLine, List<int> wavConfigurationG, BackgroundWorker worker)
        {
            short sensor_x, sensor_y, sensor_z;
            double progress;
            float ax = 0, ay = 0, az = 0;

            int progressPercentage = 0, oldProgressPercentage = 0;

            int numberSensor = serial.Count();

            byte flag;

            string destinationFileX_Wav = "";
            string destinationFileY_Wav = "";
            string destinationFileZ_Wav = "";

            Single[][] sensorValueForAll_X = new float[numberSensor][];
            Single[][] sensorValueForAll_Y = new float[numberSensor][];
            Single[][] sensorValueForAll_Z = new float[numberSensor][];

            for (int i = 0; i < numberSensor; i++)
            {
                sensorValueForAll_X[i] = new float[numberOfLine];
                sensorValueForAll_Y[i] = new float[numberOfLine];
                sensorValueForAll_Z[i] = new float[numberOfLine];
            }

            Single[][] sensorValueForAll_X_filtred = new float[numberSensor][];
            Single[][] sensorValueForAll_Y_filtred = new float[numberSensor][];
            Single[][] sensorValueForAll_Z_filtred = new float[numberSensor][];

            for (int i = 0; i < numberSensor; i++)
            {
                sensorValueForAll_X_filtred[i] = new float[numberOfLine];
                sensorValueForAll_Y_filtred[i] = new float[numberOfLine];
                sensorValueForAll_Z_filtred[i] = new float[numberOfLine];
            }

            string output_ = string.Empty;
            try
            {
                // Only the input goes through FileData; the outputs are separate files created by
                // WaveFileWriter.
                using (FileData org = new FileData(originFilePath))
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
                            if (sensor == 0)
                            {
                                // The row's tick is read only to move past it.
                                org.inputBinaryReader.ReadUInt32();
                                flag = org.inputBinaryReader.ReadByte();
                                sensor_x = org.inputBinaryReader.ReadInt16();
                                sensor_y = org.inputBinaryReader.ReadInt16();
                                sensor_z = org.inputBinaryReader.ReadInt16();

                                // Flag 0 marks a real sample and flag 1 marks padding written
                                // after that sensor's file ended. Any other flag value keeps the
                                // sensor's previous sample's values, zeros in the first record.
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
                                else
                                {
                                    ax = line > 0 ? sensorValueForAll_X[sensor][line - 1] : 0;
                                    ay = line > 0 ? sensorValueForAll_Y[sensor][line - 1] : 0;
                                    az = line > 0 ? sensorValueForAll_Z[sensor][line - 1] : 0;
                                }

                                sensorValueForAll_X[sensor][line] = ax;
                                sensorValueForAll_Y[sensor][line] = ay;
                                sensorValueForAll_Z[sensor][line] = az;
                            }
                            else
                            {
                                // Blocks for the other sensors start directly with the flag byte.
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
                                else
                                {
                                    ax = line > 0 ? sensorValueForAll_X[sensor][line - 1] : 0;
                                    ay = line > 0 ? sensorValueForAll_Y[sensor][line - 1] : 0;
                                    az = line > 0 ? sensorValueForAll_Z[sensor][line - 1] : 0;
                                }

                                sensorValueForAll_X[sensor][line] = ax;
                                sensorValueForAll_Y[sensor][line] = ay;
                                sensorValueForAll_Z[sensor][line] = az;
                            }
                        }

                        // This loop has no memory check, so every row is kept until the input
                        // ends.
                        progress = org.inputBinaryReader.BaseStream.Position;
                        progress /= org.inputBinaryReader.BaseStream.Length;
                        progress *= 100.0;


                        line++;

                        progressPercentage = (int)progress;

                        if (progressPercentage > oldProgressPercentage)
                        {
                            worker.ReportProgress(progressPercentage);
                            oldProgressPercentage = progressPercentage;
                        }
                    }
                    if (!worker.CancellationPending)
                    {
                        worker.ReportProgress(101);

                        #region Wav
                        // NAudio's WaveFormat(rate, bits, channels) gives 1024 samples per second,
                        // 16-bit and one channel, and every file written uses it.
                        WaveFormat wavFormat = new WaveFormat(1024, 16, 1);
                            // Each call filters all sensors of one axis. The length passed is the
                            // first sensor's array length, which equals numberOfLine for every
                            // sensor since all were allocated alike.
                            sensorValueForAll_X_filtred = butterWorthHP(sensorValueForAll_X, numberSensor, wavConfigurationG, sensorValueForAll_X[0].Length, numberOfLine);
                            sensorValueForAll_Y_filtred = butterWorthHP(sensorValueForAll_Y, numberSensor, wavConfigurationG, sensorValueForAll_Y[0].Length, numberOfLine);
                            sensorValueForAll_Z_filtred = butterWorthHP(sensorValueForAll_Z, numberSensor, wavConfigurationG, sensorValueForAll_Z[0].Length, numberOfLine);

                        for (int sensor = 0; sensor < numberSensor; sensor++)
                        {
                            // File names add the axis and serial to destinationFile: "run1" with
                            // serial "S1" gives "run1_X_S1.wav".
                            destinationFileX_Wav = destinationFile + "_X_" + serial[sensor] + ".wav";
                            destinationFileY_Wav = destinationFile + "_Y_" + serial[sensor] + ".wav";
                            destinationFileZ_Wav = destinationFile + "_Z_" + serial[sensor] + ".wav";

                            using (WaveFileWriter writeWavX = new WaveFileWriter(destinationFileX_Wav, wavFormat))
                            {
                                // WriteSamples turns the float samples into the 16-bit format;
                                // butterWorthHP has already limited them to [−1, 1].
                                writeWavX.WriteSamples(sensorValueForAll_X_filtred[sensor], 0, sensorValueForAll_X_filtred[sensor].Length);
                                writeWavX.Close();
                            }

                            using (WaveFileWriter writeWavY = new WaveFileWriter(destinationFileY_Wav, wavFormat))
                            {
                                writeWavY.WriteSamples(sensorValueForAll_Y_filtred[sensor], 0, sensorValueForAll_Y_filtred[sensor].Length);
                                writeWavY.Close();
                            }

                            using (WaveFileWriter writeWavZ = new WaveFileWriter(destinationFileZ_Wav, wavFormat))
                            {
                                writeWavZ.WriteSamples(sensorValueForAll_Z_filtred[sensor], 0, sensorValueForAll_Z_filtred[sensor].Length);
                                writeWavZ.Close();
                            }
                        }
                        #endregion

                        //cleaning memory
                        sensorValueForAll_X = null;
                        sensorValueForAll_Y = null;
                        sensorValueForAll_Z = null;
                        GC.Collect();
                    }
                }
            }
            catch (Exception msg)
            {
                // An exception, such as a short final row or a numberOfLine that is too small,
                // ends the export. Any WAV files finished before it remain, and its message is
                // returned.
                output_ += msg.Message;
                return output_;
            }
            return output_;
        }


        /// <summary>
        /// Each sensor's output follows y[i] = a1·y[i−1] + b0·x[i] + b1·x[i−1], starting from y[0]
        /// = b0·x[0]. Because b1 = −b0, a constant input feeds only the first sample and then
        /// decays by a1 each step, so a steady offset fades out. With x constant at 5, y[0] ≈ 4.992
        /// and y[1] ≈ 4.977, heading toward 0. lenght must not exceed numberOfLine or any an[j]
        /// length, and g needs numberSensor entries.
        /// </summary>
        static private float[][] butterWorthHP(float[][] an, int numberSensor, List<int> g, int lenght, uint numberOfLine)
        {
            float a1 = 0.99693674f;
            float b0 = 0.99846834f;
            float b1 = -0.99846834f;

            float[][] filteredSignal = new float[numberSensor][];

            for (int j = 0; j < numberSensor; j++)
            {
                filteredSignal[j] = new float[numberOfLine];
                // Samples before the start count as zero. With numberOfLine 0 this index throws,
                // and ExportMerged returns the message.
                filteredSignal[j][0] = (b0 * an[j][0]);
                float xMinus = filteredSignal[j][0];

                for (int i = 1; i < lenght; i++)
                {
                    float aux = (a1 * xMinus + b0 * an[j][i] + b1 * an[j][i - 1]);
                    filteredSignal[j][i] = aux;
                    xMinus = aux;
                }
            }

            for (int j = 0; j < numberSensor; j++)
            {
                for (int i = 0; i < lenght; i++)
                {
                    // Clamps to ±g[j] × 9.81 and then divides by the same bound, giving [−1, 1].
                    // With g[j] = 2 the bound is 19.62, so 25 becomes 1.0 and 9.81 becomes 0.5. A
                    // g[j] of 0 clamps every sample to 0 and divides 0 by 0, so every sample is
                    // NaN.
                    if (filteredSignal[j][i] > (g[j] * 9.81f))
                    {
                        filteredSignal[j][i] = (g[j] * 9.81f);
                    }
                    if (filteredSignal[j][i] < ((-g[j]) * 9.81))
                    {
                        filteredSignal[j][i] = ((-g[j]) * 9.81f);
                    }
                    filteredSignal[j][i] = filteredSignal[j][i] / (g[j] * 9.81f);
                }
            }
            return filteredSignal;
        }
    }
}
