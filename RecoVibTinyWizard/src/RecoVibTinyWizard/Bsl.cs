/*
 * Turns a text firmware image into data blocks for the device bootloader, and holds the bootloader
 * command codes and password arrays that Device sends. Load_Code_File reads the file twice. The
 * first pass counts data lines to size RX_Data_Blocks. The second fills one block per data line,
 * where '@' lines set the running address and 'q' lines are skipped. Device.ProgramFile later
 * sends the blocks one by one.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace RecoVibTinyWizard
{
    class Bsl
    {
        
        public static byte[] BAD_PWD = new byte[] { 0x00, 0x01, 0x02 };
        public static byte[] INIT_PWD = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};

        // placeholder for the device bootloader password (32 bytes)
        public static byte[] PWD = new byte[32];

        /// <summary>
        /// Bootloader command codes; the Device.SetHidMsg overloads place the chosen code right
        /// after the 0x3F marker and the length byte of the HID report.
        /// </summary>
        public enum CMD : byte {
            RX_DATA_BLOCK = 0x10,
            RX_DATA_BLOCK_FAST = 0x1B,
            RX_PWD = 0x11,
            UNLOCK_LOCK_INFO = 0x13,  
            MASS_ERASE = 0x15,
            CRC_CHECK = 0x16,       
            LOAD_PC = 0x17,           
            TX_DATA_BLOCK = 0x18,   
            TX_BSL_VERSION = 0x19,    
            TX_BUFFER_SIZE = 0x1A,    
        };
        /// <summary>
        /// One entry per data line: address low byte, address high byte, a zero byte, then the
        /// line's data bytes, padded so that the list length is odd.
        /// </summary>
        public List<byte>[] RX_Data_Blocks;
        public int command_idx;

        public Bsl()
        {
        }

        public void Load_Code_File(string Filename)
        {
            Byte[] Tmp_Buff = new Byte[16];
            string line;
            UInt16 addr = 0;
            command_idx = 0;

            try
            {
                // find number of lines in file
                using (StreamReader sr = new StreamReader(Filename))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Must match the second pass exactly: every line that does not start with
                        // '@' or 'q', blank ones included, gets a block there, or the fill loop
                        // would overrun or leave null entries.
                        if (!line.StartsWith("@") && !line.StartsWith("q"))
                        {
                            command_idx++;
                        }
                    }
                }

                // create the array
                RX_Data_Blocks = new List<byte>[command_idx];

                // fill the array
                using (StreamReader sr2 = new StreamReader(Filename))
                {
                    command_idx = 0;
                    while ((line = sr2.ReadLine()) != null)
                    {
                        if (!line.StartsWith("q"))
                        {
                            if (line.StartsWith("@"))
                            {
                                byte high, low;
                                high = byte.Parse(line.Substring(1,2), System.Globalization.NumberStyles.HexNumber);
                                low = byte.Parse(line.Substring(3,2), System.Globalization.NumberStyles.HexNumber);
                                // The four hex digits after '@' become the address, e.g. "@C400"
                                // gives 0xC400.
                                addr = UInt16.Parse(line.Substring(1,4), System.Globalization.NumberStyles.HexNumber);
                            }
                            else
                            {
                                int i;
                                RX_Data_Blocks[command_idx] = new List<byte>();
                                RX_Data_Blocks[command_idx].Add((byte)(addr & 0x000000FF));
                                RX_Data_Blocks[command_idx].Add((byte)((addr & 0x0000FF00) >> 8));
                                RX_Data_Blocks[command_idx].Add(0);
                                string hexData = line.Replace(" ", "");
                                UInt16 j = 0;
                                // Each pair of hex digits becomes one byte. A line may hold at
                                // most 16 bytes, the size of Tmp_Buff, and an odd digit count
                                // makes Substring throw.
                                for (i = 0; i < hexData.Length; i += 2)
                                {
                                    Tmp_Buff[j] = byte.Parse(hexData.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                                    RX_Data_Blocks[command_idx].Add(Tmp_Buff[j]);
                                    j += 1;
                                }
                                // With three header bytes, an odd number of data bytes gives an
                                // even count and gets one 0xFF pad: 3 data bytes make 6 entries,
                                // padded to 7.
                                if (RX_Data_Blocks[command_idx].Count % 2 == 0)
                                {
                                    RX_Data_Blocks[command_idx].Add(0xFF);
                                }
                                command_idx ++;
                                // The address advances by the parsed bytes only, not by the pad,
                                // so consecutive data lines without an '@' follow each other in
                                // memory.
                                addr += j;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A missing or malformed file leaves the blocks unfilled: the caller must know.
                throw;
            }
        }
    }
}
