/*
 * Carries one graphics adapter's details entirely as strings, including numeric values such as
 * resolution and adapter memory; any field not set stays null. LoggingService copies every field
 * into a per-adapter "gpu N" Sentry context.
 */
namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary> Set of GPU Information </summary>
    public struct GPUInfoModel
    {
        public string DriverVersion { get; set; }

        public string Availability { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Status { get; set; }

        public string StatusInfo { get; set; }

        public string DriverDate { get; set; }

        public string SystemName { get; set; }

        public string VideoMemoryType { get; set; }

        public string VideoArchitecture { get; set; }

        public string TimeOfLastReset { get; set; }

        public string VideoProcessor { get; set; }

        public string ConfigManagerErrorCode { get; set; }

        public string CurrentHorizontalResolution { get; set; }

        public string CurrentVerticalResolution { get; set; }

        public string LastErrorCode { get; set; }

        public string MaxMemorySupported { get; set; }

        public string DeviceID { get; set; }

        /// <summary>
        /// Stored as text, so arithmetic on the memory size needs parsing first.
        /// </summary>
        public string AdapterRAM { get; set; }

        public string PNPDeviceID { get; set; }

        public string VendorID { get; set; }

        public string GPUID { get; set; }

        public string DeviceRevision { get; set; }
    }
}
