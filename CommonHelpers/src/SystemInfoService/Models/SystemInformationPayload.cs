using CommonHelpers.GPUPreferencesHelper;

namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary>
    /// This struct can be used to get a Json Structure with the needed information outdated by the actual format of Json file
    /// </summary>
    public struct SystemInformationPayload
    {
        public SystemInformationData inputs;
        public string action;
        /// <summary>
        /// Holds the preference as a string rather than as the GpuPreference enum, so it can be
        /// serialized by name.
        /// </summary>
        public string gpuPreference;
    }
}
