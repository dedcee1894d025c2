using System;
using Newtonsoft.Json;

namespace Qualanix.Common.Helpers
{
    /// <summary>
    /// One display monitor. MonitorArea is in physical pixels; ScaleFactor is the monitor's
    /// effective DPI divided by 96.
    /// </summary>
    public class MonitorInfo
    {
        /// <summary>
        /// The HMONITOR; it means nothing outside this process, so it is not saved.
        /// </summary>
        [JsonIgnore]
        public IntPtr Hmon { get; set; }

        public string DeviceName { get; set; }

        public bool IsPrimary { get; set; }

        public Windows.Foundation.Rect MonitorArea { get; set; }

        public double ScaleFactor { get; set; }

        /// <summary>
        /// The same monitor by name and area, so a monitor read back from saved settings matches.
        /// </summary>
        public bool IsEqualTo(MonitorInfo other)
        {
            return other != null && DeviceName == other.DeviceName && MonitorArea.Equals(other.MonitorArea);
        }
    }
}
