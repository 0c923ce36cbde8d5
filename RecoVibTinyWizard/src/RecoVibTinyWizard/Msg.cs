/*
 * Enum codes for the HID protocol used by Device. Func codes go in the first payload byte, and
 * ParamId and ParamType follow it in parameter get and set requests.
 */
using System;


namespace RecoVibTinyWizard
{
    class Msg
    {
        /// <summary>
        /// Values are implicit from 0 in declaration order, so inserting or moving a member shifts
        /// every code after it: EVENT_EXT_GET_STATE is 1, EVENT_EXT_SET_PARAM 26,
        /// EVENT_EXT_GET_PARAM 27 and EVENT_EXT_GET_ACQ_TICK 30.
        /// </summary>
        public enum Func : byte
        {
            EVENT_EXT_DUMMY,
            EVENT_EXT_GET_STATE,
            EVENT_EXT_ARM,
            EVENT_EXT_UNARM,
            EVENT_EXT_PRODUCTION,
            EVENT_EXT_UNPRODUCTION,
            EVENT_EXT_SET_INFOA,
            EVENT_EXT_GET_INFOA,
            EVENT_EXT_SET_INFOB,
            EVENT_EXT_GET_INFOB,
            EVENT_INT_USB_ON,
            EVENT_INT_USB_OFF,
            EVENT_INT_USB_ERROR,
            EVENT_INT_TIMER_1S_TICK,
            EVENT_INT_TIMER_ELAPSED,
            EVENT_INT_STORE_START,
            EVENT_INT_STORE_STOP,
            EVENT_INT_PGOOD_ON,
            EVENT_INT_PGOOD_OFF,
            EVENT_INT_BATTERY_LOW,
            EVENT_EXT_SET_INFOC,
            EVENT_EXT_GET_INFOC,
            EVENT_EXT_USB_OFF_SIM,
            EVENT_EXT_RST_REQ,
            EVENT_EXT_SET_INFOD,
            EVENT_EXT_GET_INFOD,
            EVENT_EXT_SET_PARAM,
            EVENT_EXT_GET_PARAM,
            EVENT_EXT_CFG,
            EVENT_EXT_UNCFG,
            EVENT_EXT_GET_ACQ_TICK,
            
        };
        /// <summary>
        /// Numbered from 1 in declaration order, so UPDATE_REQ_ID is 26. Device sends these as the
        /// second payload byte.
        /// </summary>
        public enum ParamId : byte
        {
            SN_ID = 1,
            LAST_CHECK_ID,
            AX_GAIN_2G_ID,
            AY_GAIN_2G_ID,
            AZ_GAIN_2G_ID,
            AX_OFFSET_2G_ID,
            AY_OFFSET_2G_ID,
            AZ_OFFSET_2G_ID,
            AX_GAIN_6G_ID,
            AY_GAIN_6G_ID,
            AZ_GAIN_6G_ID,
            AX_OFFSET_6G_ID,
            AY_OFFSET_6G_ID,
            AZ_OFFSET_6G_ID,
            CALIB_STATE_ID,
            CALIB_DATE_ID,
            USE_DATE_ID,
            REMINDER_DATE_ID,
            FS_ID,
            DT_ARM_ID,
            DT_START_ID,
            DT_STOP_ID,
            SENSITIVITY_ID,
            A_COFF_ID,
            B_COFF_ID,
            UPDATE_REQ_ID
        };
        /// <summary>
        /// Also read back from reply byte 4 by Device.ComputeDataType, which decodes every type
        /// here except INT16 and UINT32.
        /// </summary>
        public enum ParamType:byte
        {
            SN8=1,
            DT,
            FLOAT32,
            INT8,
            INT16,
            UINT16,
            UINT32
        };
        public Msg()
        {
        }

    }
}
