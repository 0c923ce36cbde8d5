/*
 * Per-axis gain and offset used by the exporters as (raw + offset) × gain.
 */
namespace Exportation
{
    public class SetParam
    {
        public struct GAIN_OFFSET
        {
            public float ax_gain;
            public float ay_gain;
            public float az_gain;
            public float ax_offset;
            public float ay_offset;
            public float az_offset;
        }
    }    
}
