/*
 * Reads interval from a JSON element; CompositeRecorder uses it as the volume timer interval in
 * milliseconds, where zero turns polling off.
 */
using System.Text.Json;
using Qualanix.Common.Helpers;

namespace TorviTro
{
    public class VolumeConfiguration
    {
        public uint Interval { get; set; }
        public static VolumeConfiguration FromJson(JsonElement volumeElement)
        {
            var getProp = ConfigurationParseUtil.PropGetter(volumeElement);
            return new VolumeConfiguration
            {
                Interval = Adapters.ToUInt32(getProp("interval"))
            };
        }
    }
}
