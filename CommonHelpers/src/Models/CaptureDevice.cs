using System.Collections.Generic;

namespace CommonHelpers.Models
{
    /// <summary>
    /// A capture device as the device lists print it.
    /// </summary>
    public class CaptureDevice : IDCCaptureDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public int NumChannels { get; set; }
        public List<string> ChannelNames { get; set; }
    }
}
