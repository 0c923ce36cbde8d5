namespace HID
{
    /// <summary>
    /// Per-axis calibration of one sensitivity range. Physical value = (raw + offset) * gain.
    /// </summary>
    public struct DEVICE_DATA
    {
        public float ax_gain;
        public float ay_gain;
        public float az_gain;
        public float ax_offset;
        public float ay_offset;
        public float az_offset;
    }

    /// <summary>
    /// Measure settings of the sensor: sensitivity is the range in g (2 or 6).
    /// </summary>
    public struct MEASURE_DATA
    {
        public byte sensitivity;
    }

    /// <summary>
    /// What the exporters read of a sensor: its measure settings and the 2g and 6g calibrations.
    /// </summary>
    public class HIDCom
    {
        public MEASURE_DATA Measure_Data;
        public DEVICE_DATA Device_Data_2g;
        public DEVICE_DATA Device_Data_6g;
    }
}
