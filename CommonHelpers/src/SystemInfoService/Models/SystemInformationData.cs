using System.Collections.Generic;

namespace CommonHelpers.SystemInfoService.Models
{
    /// <summary>
    /// This structure holds all the hardware information that needs to tracked
    /// </summary>
    public struct SystemInformationData
    {
        /// <summary>
        /// Each list holds one entry per detected device of that kind.
        /// </summary>
        public List<GPUInfoModel> gpuInfoList;
        public List<ProcessorInfoModel> processorInfoList;
        public List<PhysicalMemoryInfoModel> physicalMemoryInfoList;
        public List<MotherboardInfoModel> motherboardInfoList;
        public List<SoundDeviceInfoModel> soundDeviceList;
    }
}
