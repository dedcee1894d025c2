/*
 * Describes a capture device by id, name, default flag, channel count and channel names.
 */
using System.Collections.Generic;

namespace CommonHelpers.Models
{
    public interface IDCCaptureDevice
    {
        string Id { get; }
        string Name { get; }
        bool IsDefault { get; }
        int NumChannels { get; }
        List<string> ChannelNames { get; }
    }
}
