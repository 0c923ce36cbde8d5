/*
 * Drives the sensor over USB HID. Each request method builds a 64-byte report through a SetHidMsg
 * overload (0x3F marker, payload length, function code, payload), writes it with Com.Write and, in
 * most cases, reads the reply into inHidReport. Parameter getters send EVENT_EXT_GET_PARAM with a
 * Msg.ParamId and Msg.ParamType, decode the reply in ComputeDataType and cache the value behind a
 * read-only property. Setters send EVENT_EXT_SET_PARAM with a little-endian payload. Bootloader
 * methods use Bsl.CMD codes in the same framing. Both report buffers are shared, so each call
 * overwrites the last request and reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RecoVibTinyWizard
{
    class Device
    {
        /// <summary>
        /// HID link used by every request; its Write and Read are always called with the two
        /// 64-byte report buffers below.
        /// </summary>
        public HID.HIDDev Com;
        string _sn;
        ushort _checksum;
        float _batLevel;

        // Calibration fields
        DateTime _dt_last_check;

        // Algo fields
        DateTime _dt_start;
        byte _sensitivity;

        float _ax_gain_2g;
        float _ay_gain_2g;
        float _az_gain_2g;
        float _ax_offset_2g;
        float _ay_offset_2g;
        float _az_offset_2g;
        float _ax_gain_6g;
        float _ay_gain_6g;
        float _az_gain_6g;
        float _ax_offset_6g;
        float _ay_offset_6g;
        float _az_offset_6g;
        byte _calib_state;
        DateTime _calib_date;
        DateTime _use_date;
        DateTime _reminder_date;

        float _a_coeff;
        float _b_coeff;

        bool _chargeState;
        bool _isConnected;

        /// <summary>
        /// Scratch list reused by the three SetHidMsg overloads that take a parameter id; each of
        /// them clears it first.
        /// </summary>
        public List<byte> outputBuff;
        /// <summary>
        /// Request report, rewritten in place for each message; bytes past the current message keep
        /// whatever an earlier, longer message left there.
        /// </summary>
        byte[] outHidReport;
        /// <summary>
        /// Reply of the last request that read one; getTickVal and GetHidAnswer decode it without
        /// sending anything.
        /// </summary>
        public byte[] inHidReport;


        public Device()
        {
            Com = new HID.HIDDev();
            _isConnected = false;
            _sn = "";
            _checksum = 0;
            _batLevel = 0;
            _chargeState = false;
            outputBuff = new List<byte>();
            outHidReport = new byte[64];
            inHidReport = new byte[64];
        }

        /// <summary>
        /// Sends the value as a 16-bit little-endian INT16 parameter: fs = 1000 (0x03E8) goes out
        /// as E8 03.
        /// </summary>
        public void setFS(Int16 fs)
        {
            byte[] fs_data = new byte[2];
            fs_data[0] = (byte)((fs >> 0) & 0x00FF);
            fs_data[1] = (byte)((fs >> 8) & 0x00FF);
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.FS_ID, (byte)Msg.ParamType.INT16, fs_data);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        /// <summary>
        /// The float's four bytes are sent in the machine's byte order, as returned by
        /// BitConverter.
        /// </summary>
        public void setCoeffA(float data)
        {
            byte[] sensor_data = BitConverter.GetBytes(data);
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.A_COFF_ID, (byte)Msg.ParamType.FLOAT32, sensor_data);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        public void setCoeffB(float data)
        {
            byte[] sensor_data = BitConverter.GetBytes(data);
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.B_COFF_ID, (byte)Msg.ParamType.FLOAT32, sensor_data);
            Com.Write(outHidReport);
            Com.Read(inHidReport); 
        }

        /// <summary>
        /// Sends GET_PARAM with an id and an expected type, then decodes the reply with
        /// ComputeDataType and caches it. The cast throws if the reply carries another type, or an
        /// unhandled one for which ComputeDataType returns null.
        /// </summary>
        public float getCoeffA()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.A_COFF_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _a_coeff = (float)ComputeDataType(inHidReport);
            return _a_coeff;
        }

        public float getCoeffB()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.B_COFF_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _b_coeff = (float)ComputeDataType(inHidReport);
            return _b_coeff;
        }

        /// <summary>
        /// Same request, decode and cache steps as getCoeffA, for a date-time value.
        /// </summary>
        public DateTime GetDtStart()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.DT_START_ID, (byte)Msg.ParamType.DT);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _dt_start = (DateTime)ComputeDataType(inHidReport);
            return _dt_start;
        }

        /// <summary>
        /// Sends seven 16-bit little-endian fields, from year to millisecond, 14 bytes in all; a
        /// Millisecond of 500 becomes F4 01. ComputeDataType reads the same layout back. The caller
        /// picks the parameter id.
        /// </summary>
        public void setDateTime(DateTime dt, byte paramID)
        {
            byte[] dateTab = new byte[14];
            dateTab[0] = (byte)((dt.Year >> 0) & 0x00FF);
            dateTab[1] = (byte)((dt.Year >> 8) & 0x00FF);
            dateTab[2] = (byte)((dt.Month >> 0) & 0x00FF);
            dateTab[3] = (byte)((dt.Month >> 8) & 0x00FF);
            dateTab[4] = (byte)((dt.Day >> 0) & 0x00FF);
            dateTab[5] = (byte)((dt.Day >> 8) & 0x00FF);
            dateTab[6] = (byte)((dt.Hour >> 0) & 0x00FF);
            dateTab[7] = (byte)((dt.Hour >> 8) & 0x00FF);
            dateTab[8] = (byte)((dt.Minute >> 0) & 0x00FF);
            dateTab[9] = (byte)((dt.Minute >> 8) & 0x00FF);
            dateTab[10] = (byte)((dt.Second >> 0) & 0x00FF);
            dateTab[11] = (byte)((dt.Second >> 8) & 0x00FF);
            dateTab[12] = (byte)((dt.Millisecond >> 0) & 0x00FF);
            dateTab[13] = (byte)((dt.Millisecond >> 8) & 0x00FF);
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, paramID, (byte)Msg.ParamType.DT, dateTab);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        public void setSensitivity(byte sensitivity)
        {
            byte[] sensitivityTab = { sensitivity };
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.SENSITIVITY_ID, (byte)Msg.ParamType.INT8, sensitivityTab);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        public void setCalibrationStatus(byte statusCalib)
        {
            byte[] statusCalibTab = { statusCalib };
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.CALIB_STATE_ID, (byte)Msg.ParamType.INT8, statusCalibTab);
            Com.Write(outHidReport);
            Com.Read(inHidReport);            
        }

        /// <summary>
        /// The payload starts with three fixed bytes, followed by the start and stop ticks as
        /// 32-bit little-endian values. It goes through the overload without parameter id or type,
        /// so the length byte is 12.
        /// </summary>
        public void setArm(UInt32 startTick, UInt32 stopTick)
        {
            byte[] array = new byte[11];

            array[0] = 0x00;
            array[1] = 0x11;
            array[2] = 0x22;
            array[3] = (byte)((startTick >> 0) & 0x000000FF);
            array[4] = (byte)((startTick >> 8) & 0x000000FF);
            array[5] = (byte)((startTick >> 16) & 0x000000FF);
            array[6] = (byte)((startTick >> 24) & 0x000000FF);
            array[7] = (byte)((stopTick >> 0) & 0x000000FF);
            array[8] = (byte)((stopTick >> 8) & 0x000000FF);
            array[9] = (byte)((stopTick >> 16) & 0x000000FF);
            array[10] = (byte)((stopTick >> 24) & 0x000000FF);

            SetHidMsg((byte)Msg.Func.EVENT_EXT_ARM, array);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

        }
        
        /// <summary>
        /// Reads the state reply: byte 5 sets the charge flag, bytes 6-7 hold a raw little-endian
        /// reading and bytes 8-9 hold the checksum.
        /// </summary>
        public void GetState()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_STATE);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            // Only 0x01 clears the flag; any other byte sets it and enables the battery estimate
            // below.
            if (inHidReport[5] == 0x01)
                _chargeState = false;
            else
                _chargeState = true;
            

            // The raw value is held in a short, so readings of 0x8000 and above wrap negative and
            // end as level 0 after clamping.
            short tmp = inHidReport[6];
            tmp += (short)((inHidReport[7] << 8) & 0xFF00);
            // Stays 1 when the flag is false. Otherwise a raw 20000 gives 0.000124528 * 20000 -
            // 1.99245 = 0.498, and 24000 gives 0.996, which is clamped to 0.99.
            float Battery_Level = 1;
            if (_chargeState == true)
            {
                // linear model for lipo battery : y = 0.000124528 * x - 1.99245283

                Battery_Level = (float)(0.000124528 * tmp - 1.99245283);
                if (Battery_Level > 0.99f)
                    Battery_Level = 0.99f;
                else if (Battery_Level < 0.0f)
                    Battery_Level = 0.0f;
            }
            _batLevel = Battery_Level;
            _checksum = inHidReport[8];
            _checksum += (ushort)((inHidReport[9] << 8) & 0xFF00);
        }

        /// <summary>
        /// Decodes a reply by its type byte at index 4, with the value starting at index 5;
        /// valueBytes is two slots longer than the copied bytes, so its last two stay zero. The
        /// boxed type returned (string, float, DateTime, ushort or byte) must match the caller's
        /// cast. INT16, UINT32 and unknown types return null.
        /// </summary>
        public Object ComputeDataType(byte[] rcvd)
        {
            byte recvType;
            recvType = rcvd[4];
            byte[] valueBytes = new byte[rcvd.Length - 3];
            Array.Copy(rcvd, 5, valueBytes, 0, rcvd.Length - 5);

            if (recvType == (byte)Msg.ParamType.SN8)
            {
                // Only the first eight characters are kept; the rest of the value is ignored.
                string str = System.Text.Encoding.UTF8.GetString(valueBytes).Substring(0, 8);
                return str;

            }
            else if (recvType == (byte)Msg.ParamType.FLOAT32)
            {
                float result = BitConverter.ToSingle(valueBytes, 0);
                return result;
            }
            else if (recvType == (byte)Msg.ParamType.DT)
            {
                byte[] arraybyte = new byte[2];

                arraybyte[0] = valueBytes[0]; arraybyte[1] = valueBytes[1];
                Int32 year32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);
                arraybyte[0] = valueBytes[2]; arraybyte[1] = valueBytes[3];
                Int32 month32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);
                arraybyte[0] = valueBytes[4]; arraybyte[1] = valueBytes[5];
                Int32 day32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);
                arraybyte[0] = valueBytes[6]; arraybyte[1] = valueBytes[7];
                Int32 hour32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);
                arraybyte[0] = valueBytes[8]; arraybyte[1] = valueBytes[9];
                Int32 minute32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);
                arraybyte[0] = valueBytes[10]; arraybyte[1] = valueBytes[11];
                Int32 second32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);
                arraybyte[0] = valueBytes[12]; arraybyte[1] = valueBytes[13];
                Int32 milliS32 = BitConverter.ToInt16(arraybyte, 0);
                Array.Clear(arraybyte, 0, arraybyte.Length);

                // Throws ArgumentOutOfRangeException when any field is out of range, such as a
                // month of 0 or 13.
                DateTime date = new DateTime(year32, month32, day32, hour32, minute32, second32, milliS32);
                return date;

            }
            else if (recvType == (byte)Msg.ParamType.UINT16)
            {
                ushort result = BitConverter.ToUInt16(valueBytes, 0);
                return result;
            }
            else if (recvType == (byte)Msg.ParamType.INT8)
            {
                // INT8 is returned as a byte, which is why GetSensitivity and GetCalibStateId cast
                // the result to byte.
                return valueBytes[0];
            }
            return null;
        }

        public byte GetCalibStateId()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.CALIB_STATE_ID, (byte)Msg.ParamType.INT8);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _calib_state = (byte)ComputeDataType(inHidReport);
            return _calib_state;
        }

        public DateTime GetCalibDateId()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.CALIB_DATE_ID, (byte)Msg.ParamType.DT);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _calib_date = (DateTime)ComputeDataType(inHidReport);
            return _calib_date;            
        }

        public DateTime GetUseDateId()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.USE_DATE_ID, (byte)Msg.ParamType.DT);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _use_date = (DateTime)ComputeDataType(inHidReport);
            return _use_date;
        }

        public DateTime GetReminderDateId()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.REMINDER_DATE_ID, (byte)Msg.ParamType.DT);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _reminder_date = (DateTime)ComputeDataType(inHidReport);
            return _reminder_date;
        }

        public string GetSN()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.SN_ID, (byte)Msg.ParamType.SN8);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
            _sn = (string)ComputeDataType(inHidReport);

            return _sn;
        }

        public byte GetSensitivity()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.SENSITIVITY_ID, (byte)Msg.ParamType.INT8);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
            _sensitivity = (byte)ComputeDataType(inHidReport);

            return _sensitivity;
        }

        /// <summary>
        /// This and the eleven gain and offset getters after it repeat getCoeffA's steps, each with
        /// its own axis, range and parameter id.
        /// </summary>
        public float GetAx_gain_2g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AX_GAIN_2G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ax_gain_2g = (float)ComputeDataType(inHidReport);
            return _ax_gain_2g;
        }

        public float GetAy_gain_2g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AY_GAIN_2G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ay_gain_2g = (float)ComputeDataType(inHidReport);
            return _ay_gain_2g;
        }

        public float GetAz_gain_2g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AZ_GAIN_2G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _az_gain_2g = (float)ComputeDataType(inHidReport);
            return _az_gain_2g;
        }

        public float GetAx_gain_6g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AX_GAIN_6G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ax_gain_6g = (float)ComputeDataType(inHidReport);
            return _ax_gain_6g;
        }

        public float GetAy_gain_6g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AY_GAIN_6G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ay_gain_6g = (float)ComputeDataType(inHidReport);
            return _ay_gain_6g;
        }

        public float GetAz_gain_6g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AZ_GAIN_6G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _az_gain_6g = (float)ComputeDataType(inHidReport);
            return _az_gain_6g;
        }

        public float GetAx_Offset_2g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AX_OFFSET_2G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ax_offset_2g = (float)ComputeDataType(inHidReport);
            return _ax_offset_2g;
        }

        public float GetAy_Offset_2g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AY_OFFSET_2G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ay_offset_2g = (float)ComputeDataType(inHidReport);
            return _ay_offset_2g;
        }

        public float GetAz_Offset_2g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AZ_OFFSET_2G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _az_offset_2g = (float)ComputeDataType(inHidReport);
            return _az_offset_2g;
        }

        public float GetAx_Offset_6g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AX_OFFSET_6G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ax_offset_6g = (float)ComputeDataType(inHidReport);
            return _ax_offset_6g;
        }

        public float GetAy_Offset_6g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AY_OFFSET_6G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _ay_offset_6g = (float)ComputeDataType(inHidReport);
            return _ay_offset_6g;
        }

        public float GetAz_Offset_6g()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.AZ_OFFSET_6G_ID, (byte)Msg.ParamType.FLOAT32);
            Com.Write(outHidReport);
            Com.Read(inHidReport);

            _az_offset_6g = (float)ComputeDataType(inHidReport);
            return _az_offset_6g;
        }

        public System.DateTime GetLastCheck()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_PARAM, (byte)Msg.ParamId.LAST_CHECK_ID, (byte)Msg.ParamType.DT);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
            _dt_last_check = (System.DateTime)ComputeDataType(inHidReport);
            return _dt_last_check;
        }

        /// <summary>
        /// Only sends the request and stores the reply; call getTickVal afterwards to read the
        /// count.
        /// </summary>
        public void GetAcqTick()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_GET_ACQ_TICK);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        /// <summary>
        /// Returns 0 unless reply byte 2 echoes EVENT_EXT_GET_ACQ_TICK. Otherwise bytes 3-6 form an
        /// unsigned 32-bit little-endian count, e.g. 10 27 00 00 gives 10000. The mask on the top
        /// byte keeps values of 0x80000000 and above positive.
        /// </summary>
        public Int64 getTickVal()
        {
            Int64 ret = 0;
            if (inHidReport[2] == (byte)Msg.Func.EVENT_EXT_GET_ACQ_TICK)
            {
                ret += inHidReport[3] & 0x000000FF;
                ret += (inHidReport[4] << 8) & 0x0000FF00;
                ret += (inHidReport[5] << 16) & 0x00FF0000;
                ret += (inHidReport[6] << 24) & 0xFF000000;
            }
            return ret;
        }

        /// <summary>
        /// Writes the single byte 0xAA to the UPDATE_REQ_ID parameter.
        /// </summary>
        public void UpdateRequest()
        {
            byte[] data = { 0xAA };
            SetHidMsg((byte)Msg.Func.EVENT_EXT_SET_PARAM, (byte)Msg.ParamId.UPDATE_REQ_ID, (byte)Msg.ParamType.INT8, data);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        /// <summary>
        /// Sends the reset function without reading a reply.
        /// </summary>
        public void ResetRequest()
        {
            SetHidMsg((byte)Msg.Func.EVENT_EXT_RST_REQ);
            Com.Write(outHidReport);
        }

        /// <summary>
        /// Sends each block as RX_DATA_BLOCK_FAST without reading a reply, and advances the
        /// progress bar after each write. The bar is a WPF control, so this must run on the thread
        /// that owns it. A Bsl block holds at most 20 bytes, well under the 61 a report can carry.
        /// </summary>
        public void ProgramFile(List<byte>[] Commands, System.Windows.Controls.ProgressBar pgBar)
        {
            int count = 0;
            pgBar.Value = 0;
            pgBar.Maximum = Commands.Length;
            foreach (List<byte> Cmd in Commands)
            {
                SetHidMsg((byte)Bsl.CMD.RX_DATA_BLOCK_FAST, Cmd);
                Com.Write(outHidReport);
                count++;
                pgBar.Value = count;
            }          
        }

        /// <summary>
        /// The address list is copied right after the LOAD_PC code; no reply is read.
        /// </summary>
        public void JumpToAddress(List<byte> Address)
        {
            SetHidMsg((byte)Bsl.CMD.LOAD_PC, Address);
            Com.Write(outHidReport);
        }

        /// <summary>
        /// This and the next two bootloader requests read a reply into inHidReport, which
        /// GetHidAnswer turns into hex text.
        /// </summary>
        public void GetBslVersion()
        {
            SetHidMsg((byte)Bsl.CMD.TX_BSL_VERSION);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        public void MassErase()
        {
            SetHidMsg((byte)Bsl.CMD.MASS_ERASE);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        /// <summary>
        /// A 32-byte password gives a length byte of 33.
        /// </summary>
        public void SetPassword(byte[] pwd)
        {
            SetHidMsg((byte)Bsl.CMD.RX_PWD, pwd);
            Com.Write(outHidReport);
            Com.Read(inHidReport);
        }

        public void bslBOR()
        {          
            byte[] bytesToSend = { 0x20, 0x01, 0x00, 0x04, 0xA5 };
            SetHidMsg((byte)Bsl.CMD.RX_DATA_BLOCK_FAST, bytesToSend);
            Com.Write(outHidReport);

            // to force the device to exit bsl mode we have to send a particular command
            // this command will not be executed by the bsl so it would return an I2C error
            // but the device will exit bsl mode
            List<byte> Address = new List<byte> {254, 255, 0};
            // Read low byte first, the list gives address 0xFFFE with a zero third byte, the same
            // layout as the Bsl data blocks.
            this.JumpToAddress(Address);
        }

        /// <summary>
        /// Layout shared by every overload: byte 0 is 0x3F, byte 1 is the payload length and the
        /// payload starts at byte 2. A bare function gives 3F 01 followed by the code.
        /// </summary>
        private void SetHidMsg(byte MsgFunction)
        {
            outputBuff.Clear();
            outputBuff.Add(MsgFunction);
            outHidReport[0] = 0x3F;
            outHidReport[1] = (byte)(outputBuff.Count);
            outputBuff.ToArray().CopyTo(outHidReport, 2);
        }

        private void SetHidMsg(byte MsgFunction, byte ParamId, byte ParamType)
        {
            outputBuff.Clear();
            outputBuff.Add(MsgFunction);
            outputBuff.Add(ParamId);
            outputBuff.Add(ParamType);
            outHidReport[0] = 0x3F;
            outHidReport[1] = (byte)(outputBuff.Count);
            outputBuff.ToArray().CopyTo(outHidReport, 2);
        }

        /// <summary>
        /// The length is 3 plus the data length, e.g. 5 for setFS.
        /// </summary>
        private void SetHidMsg(byte MsgFunction, byte ParamId, byte ParamType, byte[] Data)
        {
            outputBuff.Clear();
            outputBuff.Add(MsgFunction);
            outputBuff.Add(ParamId);
            outputBuff.Add(ParamType);
            for(int i=0; i<Data.Length; i++)
            {
                outputBuff.Add(Data[i]);
            }
            outHidReport[0] = 0x3F;
            outHidReport[1] = (byte)(outputBuff.Count);
            outputBuff.ToArray().CopyTo(outHidReport, 2);
        }

        /// <summary>
        /// Fills the report directly. The command byte counts in the length, so a 19-byte block
        /// gives 20, and more than 61 bytes makes CopyTo throw.
        /// </summary>
        private void SetHidMsg(byte MsgFunction, List<byte> Cmd)
        {
            outHidReport[0] = 0x3F;
            outHidReport[1] = (byte)(Cmd.Count + 1);
            outHidReport[2] = MsgFunction;
            Cmd.ToArray().CopyTo(outHidReport, 3);

        }

        /// <summary>
        /// Same layout as the list overload; data past 61 bytes runs off the 64-byte report and
        /// throws.
        /// </summary>
        private void SetHidMsg(byte MsgFunction, byte[] Data)
        {
            outHidReport[0] = 0x3F;
            outHidReport[1] = (byte)(Data.Length + 1);
            outHidReport[2] = MsgFunction;
            for (int i = 0; i < Data.Length; i++)
            {
                outHidReport[i + 3] = Data[i];
            }          
        }

        /// <summary>
        /// Formats inHidReport[1] bytes from index 2 as uppercase hex, e.g. a length of 2 followed
        /// by 19 00 gives "1900". A length of 0 returns null.
        /// </summary>
        public string GetHidAnswer()
        {
            String Result = null;
            for (int i = 0; i < inHidReport[1]; i++)
                Result = Result + inHidReport[i + 2].ToString("X2");

            return Result;
        }


        /// <summary>
        /// Only the constructor and this setter change the flag; no HID call in this class updates
        /// it.
        /// </summary>
        public bool isConnected
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }

        /// <summary>
        /// This and the properties below return the value cached by the last matching getter, or
        /// the constructor or default value before any call.
        /// </summary>
        public string sn
        {
            get { return _sn; }
        }

        public ushort checksum
        {
            get { return _checksum; }
        }

        public float batLevel
        {
            get { return _batLevel; }
        }

        public DateTime dt_last_check
        {
            get { return _dt_last_check; }
        }

        public byte sensitivity
        {
            get { return _sensitivity; }
        }

        public float ax_gain_2g
        {
            get { return _ax_gain_2g; }
        }

        public float ay_gain_2g
        {
            get { return _ay_gain_2g; }
        }
        public float az_gain_2g
        {
            get { return _az_gain_2g; }
        }

        public float ax_gain_6g
        {
            get { return _ax_gain_6g; }
        }

        public float ay_gain_6g
        {
            get { return _ay_gain_6g; }
        }
        public float az_gain_6g
        {
            get { return _az_gain_6g; }
        }

        public float ax_offset_2g
        {
            get { return _ax_offset_2g; }
        }

        public float ay_offset_2g
        {
            get { return _ay_offset_2g; }
        }
        public float az_offset_2g
        {
            get { return _az_offset_2g; }
        }

        public float ax_offset_6g
        {
            get { return _ax_offset_6g; }
        }

        public float ay_offset_6g
        {
            get { return _ay_offset_6g; }
        }
        public float az_offset_6g
        {
            get { return _az_offset_6g; }
        }
        public DateTime dt_start
        {
            get { return _dt_start; }
        }

        public byte calib_state
        {
            get { return _calib_state; }
        }

        public DateTime calib_date
        {
            get { return _calib_date; }
        }

        public DateTime use_date
        {
            get { return _use_date; }
        }

        public DateTime reminder_date
        {
            get { return _reminder_date; }
        }

        public float a_coeff
        {
            get { return _a_coeff; }
        }
        public float b_coeff
        {
            get { return _b_coeff; }
        }
    }

}
