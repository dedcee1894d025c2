namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary> Sound Device Information </summary>
    public struct SoundDeviceInfoModel
    {
        /// <summary>
        /// One instance is created per Win32_SoundDevice row. A property WMI cannot supply leaves
        /// its field as an empty string, not null.
        /// </summary>
        public string StatusInfo { get; set; }

        public string Availability { get; set; }

        public string Caption { get; set; }

        public string InstallDate { get; set; }

        public string Status { get; set; }

        public string ProductName { get; set; }

        public string Manufacturer { get; set; }

        public string ConfigManagerErrorCode { get; set; }

        public string DeviceID { get; set; }

        public string PNPDeviceID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
