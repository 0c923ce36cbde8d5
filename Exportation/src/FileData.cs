/*
 * Wraps the input and output streams of one conversion, so export routines can read and write
 * binary or text through public fields and then close everything in a using block. The
 * constructors open the input file. Depending on writeInBinary, they then create a binary writer,
 * a text writer, or, when it is null, only remember the output path. One constructor also carries
 * a device calibration.
 */
#region

using System;
using System.IO;
using HID;

#endregion

namespace Exportation
{
    public class FileData : IDisposable {

        public BinaryReader inputBinaryReader;
        public BinaryWriter outputBinaryWrite;
        public StreamReader inputStreamReader;
        public StreamWriter ouputStreamWriter;
        public HID.DEVICE_DATA deviceData;
        public string outputFilePath;


        #region Constructeur

        public FileData(string pInFileName, string pOutFileName, bool? writeInBinary = false) {
            var fileStreamIn = new FileStream(pInFileName, FileMode.Open, FileAccess.Read);
            inputBinaryReader = new BinaryReader(fileStreamIn);
            // Both readers share one FileStream, so reading through one moves the position the
            // other sees, and closing either one closes the stream.
            inputStreamReader = new StreamReader(fileStreamIn);

            // true selects a BinaryWriter, false a StreamWriter, and null opens no output and only
            // stores the path.
            if (writeInBinary != null) {
                FileStream fileStreamOut;
                try {
                    fileStreamOut = new FileStream(pOutFileName, FileMode.Create, FileAccess.Write);
                } catch {
                    // The caller gets no instance to dispose, so the input is closed here.
                    fileStreamIn.Close();
                    throw;
                }

                if (writeInBinary == true) {
                    outputBinaryWrite = new BinaryWriter(fileStreamOut);
                }else {
                    ouputStreamWriter = new StreamWriter(fileStreamOut);
                }
            }else {
                outputFilePath = pOutFileName;
            }
        }

        public FileData(string pInFileName, string pOutFileName, HID.DEVICE_DATA pDeviceData, bool? writeInBinary = false) {
            var fileStreamIn = new FileStream(pInFileName, FileMode.Open, FileAccess.Read);
            inputBinaryReader = new BinaryReader(fileStreamIn);
            inputStreamReader = new StreamReader(fileStreamIn);

            if (writeInBinary != null) {
                FileStream fileStreamOut;
                try {
                    fileStreamOut = new FileStream(pOutFileName, FileMode.Create, FileAccess.Write);
                } catch {
                    fileStreamIn.Close();
                    throw;
                }


                if (writeInBinary == true) {
                    outputBinaryWrite = new BinaryWriter(fileStreamOut);
                }
                else {
                    ouputStreamWriter = new StreamWriter(fileStreamOut);
                }
            } else {
                outputFilePath = pOutFileName;
            }
            deviceData = pDeviceData;
        }

        /// <summary>
        /// Opens only the input; both output fields stay null, which CloseFiles tolerates.
        /// </summary>
        public FileData(string pInFileName) {
            var fileStreamIn = new FileStream(pInFileName, FileMode.Open, FileAccess.Read);
            inputBinaryReader = new BinaryReader(fileStreamIn);
            inputStreamReader = new StreamReader(fileStreamIn);
        }

        public void CloseFiles() {
            if (inputBinaryReader != null) inputBinaryReader.Close();
            // The CanWrite check skips a writer whose stream has already been closed.
            if (outputBinaryWrite != null && outputBinaryWrite.BaseStream.CanWrite) outputBinaryWrite.Close();
            if (inputStreamReader != null) inputStreamReader.Close();
            if (ouputStreamWriter != null && ouputStreamWriter.BaseStream.CanWrite) ouputStreamWriter.Close();
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reached through using or an IDisposable cast;
        /// code that holds a FileData calls CloseFiles directly.
        /// </summary>
        void IDisposable.Dispose() {
            CloseFiles();
            GC.Collect();
        }

        #endregion
    }
}
