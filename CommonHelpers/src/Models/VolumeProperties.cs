/*
 * Describes a volume change for one device. The constructor sets action to "volume" and leaves
 * deviceId null and volumeLevel zero.
 */
namespace CommonHelpers.Models
{
    public class VolumeProperties
    {
        public string deviceId { get; set; }

        public string deviceType { get; set; }

        public float volumeLevel { get; set; }

        public string action { get; set; }

        public VolumeProperties(string _deviceType)
        {
            action = "volume";

            deviceType = _deviceType;
        }
    }
}
