/*
 * Holds one timestamped three-axis sample with float values.
 */
#region

using System;

#endregion

namespace Exportation
{
    internal class RecovibData
    {
        public uint ticks { get; set; }

        public float xAxisValue { get; set; }

        public float yAxisValue { get; set; }

        public float zAxisValue { get; set; }

        public RecovibData(uint pTicks, float pX, float pY, float pZ) {
            ticks = pTicks;
            xAxisValue = pX;
            yAxisValue = pY;
            zAxisValue = pZ;
        }

        /// <summary>
        /// The tick count is read as DateTime ticks of 100 ns from the start of year 1, so a uint
        /// covers only about 429 seconds.
        /// </summary>
        public DateTime ticksToDateTime() {
            return new DateTime(ticks);
        }
    }
}
