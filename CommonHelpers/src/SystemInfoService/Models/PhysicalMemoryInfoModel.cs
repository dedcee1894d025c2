/*
 * Carries one memory module's details as strings, and unset fields stay null. LoggingService
 * copies all twelve into a "ram N" Sentry context.
 */
namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary> Physical Memory aka RAM Information </summary>
    public struct PhysicalMemoryInfoModel
    {
        public string Capacity { get; set; }

        public string ConfiguredClockSpeed { get; set; }

        public string ConfiguredVoltage { get; set; }

        public string FormFactor { get; set; }

        public string MaxVoltage { get; set; }

        public string MemoryType { get; set; }

        public string Name { get; set; }

        public string PoweredOn { get; set; }

        public string SKU { get; set; }

        public string Speed { get; set; }

        public string Status { get; set; }

        public string TypeDetail { get; set; }
    }
}
