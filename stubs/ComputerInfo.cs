// Replacement for Microsoft.VisualBasic.Devices.ComputerInfo, which .NET has only on Windows. It
// holds the one member the MAT export calls, read from MemAvailable in /proc/meminfo.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public ulong AvailablePhysicalMemory
        {
            get
            {
                var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:"));
                return ulong.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
        }
    }
}
