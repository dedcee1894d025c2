namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary> Motherboard aka BaseBoard Information </summary>
    public struct MotherboardInfoModel
    {
        /// <summary>
        /// Each field holds the WMI property as text, so a boolean such as PoweredOn arrives as its
        /// string form.
        /// </summary>
        public string PartNumber { get; set; }

        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string PoweredOn { get; set; }

        public string Status { get; set; }

        public string Product { get; set; }

        public string SKU { get; set; }

        public string Version { get; set; }
    }
}
