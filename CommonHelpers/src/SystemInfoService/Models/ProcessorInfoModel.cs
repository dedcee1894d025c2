namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary> Processor aka CPU Information </summary>
    public struct ProcessorInfoModel
    {
        /// <summary>
        /// Every value is text from WMI, so coded fields such as Architecture and Family stay
        /// numeric strings and are never mapped to names.
        /// </summary>
        public string Architecture { get; set; }

        public string Availability { get; set; }

        public string CPUStatus { get; set; }

        public string CurrentClockSpeed { get; set; }

        public string Status { get; set; }

        public string CurrentVoltage { get; set; }

        public string Family { get; set; }

        public string SystemName { get; set; }

        public string Manufacturer { get; set; }

        public string NumberOfCores { get; set; }

        /// <summary>
        /// The singular name matches the WMI property text that SystemInfoService reads, so
        /// renaming it changes the property being queried.
        /// </summary>
        public string NumberOfEnabledCore { get; set; }

        public string NumberOfLogicalProcessors { get; set; }

        public string ConfigManagerErrorCode { get; set; }

        public string PartNumber { get; set; }

        public string Revision { get; set; }

        public string ProcessorType { get; set; }

        public string DeviceID { get; set; }

        public string PNPDeviceID { get; set; }

        public string Name { get; set; }

        public string Caption { get; set; }

        public string Description { get; set; }
    }
}
