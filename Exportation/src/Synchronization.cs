/*
 * Prepares single-sensor recordings for joint export, each a series of 10-byte records holding a
 * uint32 tick and three int16 axes. CopyMeasureBin and ExportCopy copy a file record by record;
 * ExportCopy can remap ticks linearly and returns the record count. GetTheMaxCounter, GetMaxOffset
 * and TruncateFile align several files: the largest first tick, the most records any file has
 * before it, then copies starting at a given tick and cut to equal lengths. BinariesMergingData
 * interleaves files into rows with a row-number tick and a per-sensor flag, padding files that
 * have run out.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using HID;

namespace Exportation
{
    public class Synchronization
    {
        #region Methods
        /// <summary>
        /// Copies each record field by field without change. A final partial record shorter than 10
        /// bytes makes a read throw, and the message is returned.
        /// </summary>
        public static string CopyMeasureBin(string originFilePath, string destinationFile, BackgroundWorker worker)
        {
            uint counter;
            short sensor_x, sensor_y, sensor_z;
            double progress;
            int progressPercentage = 0, oldProgressPercentage = 0;

            string output = string.Empty;
            try
            {
                using (FileData org = new FileData(originFilePath, destinationFile, true))
                {
                    while (org.inputBinaryReader.BaseStream.Position < org.inputBinaryReader.BaseStream.Length)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }

                        counter = org.inputBinaryReader.ReadUInt32();
                        sensor_x = org.inputBinaryReader.ReadInt16();
                        sensor_y = org.inputBinaryReader.ReadInt16();
                        sensor_z = org.inputBinaryReader.ReadInt16();

                        progress = org.inputBinaryReader.BaseStream.Position;
                        progress /= org.inputBinaryReader.BaseStream.Length;
                        progress *= 100.0;

                        org.outputBinaryWrite.Write(counter);
                        org.outputBinaryWrite.Write(sensor_x);
                        org.outputBinaryWrite.Write(sensor_y);
                        org.outputBinaryWrite.Write(sensor_z);

                        progressPercentage = (int)progress;

                        if (progressPercentage > oldProgressPercentage)
                        {
                            worker.ReportProgress(progressPercentage);
                            oldProgressPercentage = progressPercentage;
                        }
                    }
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
        /// Works like CopyMeasureBin but can remap ticks and returns how many records it wrote.
        /// Read errors are not caught here and reach the caller.
        /// </summary>
        public static uint ExportCopy(bool accuracy, float a, float b, string originFilePath, string destinationFile, HIDCom hidDevice, BackgroundWorker worker)
        {
            uint counter, counterAux;
            short sensor_x, sensor_y, sensor_z;
            double progress;
            int progressPercentage = 0, oldProgressPercentage = 0;
            uint numberOfLine = 0;

            DEVICE_DATA metaData;
            if (hidDevice.Measure_Data.sensitivity == 2)
            {
                metaData = hidDevice.Device_Data_2g;
            }
            else
            {
                metaData = hidDevice.Device_Data_6g;
            }

            using (FileData org = new FileData(originFilePath, destinationFile, metaData, true))
            {
                while (org.inputBinaryReader.BaseStream.Position < org.inputBinaryReader.BaseStream.Length)
                {
                    if (worker.CancellationPending)
                    {
                        break;
                    }

                    counter = org.inputBinaryReader.ReadUInt32();
                    // With accuracy set, each tick becomes a × tick + b, truncated toward zero: a
                    // = 1.001 and b = −50 map 10,000 to 9,960.
                    if (accuracy)
                    {
                        // Computed in double, so ticks above 16.7 million keep every unit. A
                        // negative result gives an undefined conversion to uint.
                        counterAux = (uint)(a * (double)counter + b);
                    }
                    else
                    {
                        counterAux = counter;
                    }
                    sensor_x = org.inputBinaryReader.ReadInt16();
                    sensor_y = org.inputBinaryReader.ReadInt16();
                    sensor_z = org.inputBinaryReader.ReadInt16();



                    progress = org.inputBinaryReader.BaseStream.Position;
                    progress /= org.inputBinaryReader.BaseStream.Length;
                    progress *= 100.0;

                    org.outputBinaryWrite.Write(counterAux);
                    org.outputBinaryWrite.Write(sensor_x);
                    org.outputBinaryWrite.Write(sensor_y);
                    org.outputBinaryWrite.Write(sensor_z);

                    // Cancellation is checked only between records, so this count always matches
                    // the records written.
                    numberOfLine++;

                    progressPercentage = (int)progress;

                    if (progressPercentage > oldProgressPercentage)
                    {
                        worker.ReportProgress(progressPercentage);
                        oldProgressPercentage = progressPercentage;
                    }
                }
            }
            return numberOfLine;
        }

        /// <summary>
        /// Gives each file i a copy at outPutFile[i] that starts at the first record whose tick
        /// equals beginValueOffset, with a common length. maxOffset is the largest number of
        /// records any file has before that tick. Example with two 100-record files and maxOffset
        /// 5: file A has 5 leading records and keeps records 5–99. File B has 2, keeps records 2–96
        /// and stops with 3 left, so both copies hold 95 records.
        /// </summary>
        public static uint TruncateFile(List<string> fileNamePath, uint maxOffset, List<string> outPutFile, HIDCom hidDevice, uint beginValueOffset, uint EndValueOffset, BackgroundWorker worker)
        {
            List<FileData> _FileData = new List<FileData>();
            List<FileStream> _FileStream = new List<FileStream>();
            List<BinaryWriter> _Binary = new List<BinaryWriter>();
            uint valueTicks;
            short[] ValueSensorX = new short[fileNamePath.Count];
            short[] ValueSensorY = new short[fileNamePath.Count];
            short[] ValueSensorZ = new short[fileNamePath.Count];

            uint numberOfLine = 0;

            for (int i = 0; i < fileNamePath.Count; i++)
            {
                // flag records that the start tick has been found. flag1 marks a file whose
                // leading count equals maxOffset; that file is never cut at the tail.
                bool flag = false;
                bool flag1 = false;

                FileStream _fileStreamCreate = new FileStream(outPutFile[i], FileMode.Create, FileAccess.Write);
                _FileStream.Add(_fileStreamCreate);

                FileData _newClassFile = new FileData(fileNamePath[i]);
                _FileData.Add(_newClassFile);

                BinaryWriter _binaryWriterCreate = new BinaryWriter(_FileStream[i]);
                _Binary.Add(_binaryWriterCreate);

                uint counter = 0;
                long counterOffset = 0;
                // maxOffset counts records. Each record is 10 bytes (4 + 2 + 2 + 2), so this
                // converts it into a byte distance from the end of the file. Once the start tick
                // is found, it is reduced by the records this file skipped before it.
                long totalOffsetPosition = maxOffset * 10;
                // Reset for each file, so the returned count belongs to the last file only. It
                // starts at 1 because the found branch writes the start record without
                // incrementing.
                numberOfLine = 1;
                while (_FileData[i].inputBinaryReader.BaseStream.Position < _FileData[i].inputBinaryReader.BaseStream.Length)
                {
                    valueTicks = _FileData[i].inputBinaryReader.ReadUInt32();
                    if (!flag)
                    {
                        // Only an exact tick match starts the copy, and a file without one gets an
                        // empty output. Before a match, the tail test below can also end the scan
                        // once maxOffset records remain.
                        if (valueTicks == beginValueOffset)
                        {
                            if (counter == maxOffset)
                            {
                                flag1 = true;
                            }                            
                            totalOffsetPosition = ((long)maxOffset - counter) * 10;
                            ValueSensorX[i] = _FileData[i].inputBinaryReader.ReadInt16();
                            ValueSensorY[i] = _FileData[i].inputBinaryReader.ReadInt16();
                            ValueSensorZ[i] = _FileData[i].inputBinaryReader.ReadInt16();

                            _Binary[i].Write(valueTicks);
                            _Binary[i].Write(ValueSensorX[i]);
                            _Binary[i].Write(ValueSensorY[i]);
                            _Binary[i].Write(ValueSensorZ[i]);

                            flag = true;
                        }
                        else
                        {
                            _FileData[i].inputBinaryReader.ReadInt16();
                            _FileData[i].inputBinaryReader.ReadInt16();
                            _FileData[i].inputBinaryReader.ReadInt16();
                        }
                        counter++;
                    }
                    else
                    {
                        ValueSensorX[i] = _FileData[i].inputBinaryReader.ReadInt16();
                        ValueSensorY[i] = _FileData[i].inputBinaryReader.ReadInt16();
                        ValueSensorZ[i] = _FileData[i].inputBinaryReader.ReadInt16();

                        _Binary[i].Write(valueTicks);
                        _Binary[i].Write(ValueSensorX[i]);
                        _Binary[i].Write(ValueSensorY[i]);
                        _Binary[i].Write(ValueSensorZ[i]);

                        numberOfLine++;
                    }
                    // The other files stop once maxOffset less their skipped records remain. That
                    // equalises the lengths: they dropped fewer leading records, so they are cut at
                    // the tail instead.
                    counterOffset = _FileData[i].inputBinaryReader.BaseStream.Position + totalOffsetPosition;
                    // The equality works because Position advances in whole 10-byte records. With
                    // a length that is not a multiple of 10 it never matches, and the final
                    // partial read throws.
                    if (!flag1 && counterOffset == _FileData[i].inputBinaryReader.BaseStream.Length)
                    {
                        break;
                    }
                }
            }
            // Closing a BinaryWriter also closes its FileStream, so the second Close has no
            // further effect.
            for (int i = 0; i < fileNamePath.Count; i++)
            {
                if (_Binary[i] != null && _Binary[i].BaseStream.CanWrite == true)
                {
                    _Binary[i].Close();
                }
                _FileStream[i].Close();
                ((IDisposable)_FileData[i]).Dispose();
            }

            return numberOfLine;
        }

        /// <summary>
        /// Reads only the first record of each file and returns the largest first tick: first ticks
        /// 120, 95 and 300 give 300. An empty list returns 0, and an empty file makes the read
        /// throw, which is not caught here.
        /// </summary>
        public static uint GetTheMaxCounter(List<string> fileNamePath, BackgroundWorker worker)
        {
            uint maxValue = 0;
            uint valueTicks = 0;

            for (int i = 0; i < fileNamePath.Count; i++)
            {
                using (FileData newClassCopy = new FileData(fileNamePath[i]))
                {
                    valueTicks = newClassCopy.inputBinaryReader.ReadUInt32();
                    newClassCopy.inputBinaryReader.ReadInt16();
                    newClassCopy.inputBinaryReader.ReadInt16();
                    newClassCopy.inputBinaryReader.ReadInt16();
                }
                if (maxValue < valueTicks)
                {
                    maxValue = valueTicks;
                }
            }
            return maxValue;
        }

        /// <summary>
        /// Returns the largest number of records that precede maxValue in any file.
        /// </summary>
        public static uint GetMaxOffset(List<string> fileNamePath, uint maxValue, BackgroundWorker worker)
        {
            uint counter = 0;
            uint valueTicks = 0;
            uint maxOffset = 0;

            for (int i = 0; i < fileNamePath.Count; i++)
            {
                counter = 0;
                using (FileData _newClass = new FileData(fileNamePath[i]))
                {
                    while (_newClass.inputBinaryReader.BaseStream.Position < _newClass.inputBinaryReader.BaseStream.Length)
                    {
                        valueTicks = _newClass.inputBinaryReader.ReadUInt32();
                        _newClass.inputBinaryReader.ReadInt16();
                        _newClass.inputBinaryReader.ReadInt16();
                        _newClass.inputBinaryReader.ReadInt16();
                        // If maxValue never appears, counter ends at the file's full record count
                        // and can become the result. Example: maxValue at record 7 in one file and
                        // at record 0 in another gives 7.
                        if (valueTicks == maxValue)
                        {
                            break;
                        }
                        counter++;
                    }
                    if (maxOffset < counter)
                    {
                        maxOffset = counter;
                    }
                }
            }
            return maxOffset;
        }

        /// <summary>
        /// Writes rows of 11 + 7 × (N − 1) bytes: one uint32 tick, then per file a flag byte and
        /// three int16 axes. The tick written is a row number counted from 0, not a source tick.
        /// Rows continue until the file with the largest ListOfnumberOfline entry runs out. Any
        /// records left in other files after that are never read.
        /// </summary>
        public static void BinariesMergingData(List<string> fileNamePath, List<uint> ListOfnumberOfline, string outPutFile, List<SetParam.GAIN_OFFSET> gOffsetP, BackgroundWorker worker)
        {
            //Cada "FileData" guarda informacion del archivo ".bin" como la ruta y un "BinaryReader" para leer..
            List<FileData> _FileData = new List<FileData>();

            //Este "BinaryWriter" para escribir el tercero archivo ".bin" con los archivos unidos.
            BinaryWriter _Binary;
            //Variable para guardar el valor de los ticks.
            uint valueTicks = 0;
            //Variables para guardar el valor de los acelerometros.
            short[] ValueSensorX = new short[fileNamePath.Count];
            short[] ValueSensorY = new short[fileNamePath.Count];
            short[] ValueSensorZ = new short[fileNamePath.Count];
            //Variable para guardar si esta llego al EOF ( End Of File ), en ese caso este (flag) sera igual a 1.
            byte flag = 0;

            uint lenghtFifo = 0;
            int index = 0;

            //Buscamos el archivo con mas info de los demas. Para comparar iniciamos con el primer valor del array de uint.
            lenghtFifo = ListOfnumberOfline[0];
            short nullValue = 0;
            //Para ir comparando el primer valor (indice = 0), los demas hasta el final.
            for (int i = 0; i < ListOfnumberOfline.Count; i++)
            {
                if (ListOfnumberOfline[i] > lenghtFifo)
                {
                    lenghtFifo = ListOfnumberOfline[i];
                    index = i;
                }
            }

            //Guardamos los archivos en "FileData", para tener la ruta.
            for (int i = 0; i < fileNamePath.Count; i++)
            {
                FileData _newClassFil = new FileData(fileNamePath[i]);
                _FileData.Add(_newClassFil);
            }

            //Creamos el archivo Output para escribir ahi.
            FileStream _fileStreamCreate = new FileStream(outPutFile, FileMode.Create, FileAccess.Write);
            _Binary = new BinaryWriter(_fileStreamCreate);

            // Only the chosen file's position is checked, so the number of rows equals that file's
            // actual record count.
            while (_FileData[index].inputBinaryReader.BaseStream.Position < _FileData[index].inputBinaryReader.BaseStream.Length)
            {
                for (int i = 0; i < _FileData.Count; i++)
                {
                    if (i == 0)
                    {
                        if (_FileData[i].inputBinaryReader.BaseStream.Position < _FileData[i].inputBinaryReader.BaseStream.Length)
                        {
                            flag = 0;
                            _FileData[i].inputBinaryReader.ReadUInt32();
                            ValueSensorX[i] = _FileData[i].inputBinaryReader.ReadInt16();
                            ValueSensorY[i] = _FileData[i].inputBinaryReader.ReadInt16();
                            ValueSensorZ[i] = _FileData[i].inputBinaryReader.ReadInt16();

                            _Binary.Write(valueTicks);
                            _Binary.Write(flag);
                            _Binary.Write(ValueSensorX[i]);
                            _Binary.Write(ValueSensorY[i]);
                            _Binary.Write(ValueSensorZ[i]);
                        }                        
                        else
                        {
                            // The padding block has the same 7 bytes as a real block, with zeros
                            // for the axes, so every row keeps the same size.
                            flag = 1;

                            _Binary.Write(valueTicks);
                            _Binary.Write(flag);
                            _Binary.Write(nullValue);
                            _Binary.Write(nullValue);
                            _Binary.Write(nullValue);
                        }
                        // Incremented once per row inside file 0's branch, so row k carries tick k
                        // whether or not file 0 still had data.
                        valueTicks++;
                    }
                    else
                    {
                        if (_FileData[i].inputBinaryReader.BaseStream.Position < _FileData[i].inputBinaryReader.BaseStream.Length)
                        {
                            flag = 0;
                            _FileData[i].inputBinaryReader.ReadUInt32();
                            ValueSensorX[i] = _FileData[i].inputBinaryReader.ReadInt16();
                            ValueSensorY[i] = _FileData[i].inputBinaryReader.ReadInt16();
                            ValueSensorZ[i] = _FileData[i].inputBinaryReader.ReadInt16();

                            _Binary.Write(flag);
                            _Binary.Write(ValueSensorX[i]);
                            _Binary.Write(ValueSensorY[i]);
                            _Binary.Write(ValueSensorZ[i]);
                        }                        
                        else
                        {
                            flag = 1;

                            _Binary.Write(flag);
                            _Binary.Write(nullValue);
                            _Binary.Write(nullValue);
                            _Binary.Write(nullValue);
                        }
                    }
                }
            }
            // Closing the writer also closes _fileStreamCreate. The input files are disposed only
            // after the output is closed.
            if (_Binary != null && _Binary.BaseStream.CanWrite == true)
            {
                _Binary.Close();
            }
            _fileStreamCreate.Close();
            for (int i = 0; i < _FileData.Count; i++)
            {
                ((IDisposable)_FileData[i]).Dispose();
            }
        }
	#endregion	
    }
}
