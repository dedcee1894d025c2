/*
 * Collects a hardware inventory through WMI and keeps it in one SystemInformationPayload. The
 * constructor builds the payload and its five lists, reads the GPU preference once, then runs
 * Refresh. Refresh queries, in turn, the video controllers, processors, memory modules, baseboard
 * and sound devices. Each query clears its own list and refills it with one model per WMI object,
 * and GetValue turns every property into a string. Errors are recorded as Sentry breadcrumbs
 * rather than thrown, so callers always receive a payload, though parts of it may be partial. The
 * payload can be returned as data or serialized to JSON.
 */
namespace CommonHelpers.SystemInfoService
{
    using System;
    using System.Management;
    using System.Collections.Generic;
    using Sentry;
    using Newtonsoft.Json;
    using CommonHelpers.Models;
    using Windows.Storage;
    using CommonHelpers.SystemInfoService.Models;
    using CommonHelpers.GPUPreferencesHelper;
    using Windows.Graphics.Capture;

    public class SystemInfoService : ISystemInfoService
    {
        /// <summary>
        /// Set to true in the constructor after the lists exist. Refresh does nothing while it is
        /// false.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// The single shared payload. Every Get method writes into one of its lists, and both
        /// public getters read from it.
        /// </summary>
        private SystemInformationPayload completeSystemInformation;
        /// <summary>
        /// Populate GPU family ID, Device manufacturer id etc
        /// </summary>
        private GPUInfoModel PopulateGPUFamilyInfo(string PNPDeviceID, GPUInfoModel gpuInfo)
        {
            // The method reads gpuInfo.PNPDeviceID, updates that same object and returns it.
            // Nothing is changed when the ID is null or empty.
            if (string.IsNullOrEmpty(gpuInfo.PNPDeviceID))
            {
                return gpuInfo;
            }

            try
            {
                // Only the part after the first backslash is parsed. For example,
                // "PCI\VEN_1234&DEV_5678&SUBSYS_0&REV_01\3&X" gives the segment
                // "VEN_1234&DEV_5678&SUBSYS_0&REV_01". An ID without a backslash sets nothing.
                var splitterStrings = gpuInfo.PNPDeviceID.Split('\\');
                if (splitterStrings.Length > 1)
                {
                    var stringToArray = splitterStrings[1].Split('&');
                    foreach (var item in stringToArray)
                    {
                        var subItems = item.Split('_');
                        // Pieces without an underscore are skipped. The keys are matched
                        // case-sensitively and any key other than VEN, DEV or REV is ignored. In
                        // the example above, VendorID becomes "1234", GPUID "5678" and
                        // DeviceRevision "01".
                        if (subItems.Length >= 2)
                        {
                            if (subItems[0] == "VEN")
                            {
                                gpuInfo.VendorID = subItems[1];
                            }
                            if (subItems[0] == "DEV")
                            {
                                gpuInfo.GPUID = subItems[1];
                            }
                            // When a key appears twice, the later value overwrites the earlier
                            // one.
                            if (subItems[0] == "REV")
                            {
                                gpuInfo.DeviceRevision = subItems[1];
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure keeps whatever fields were already filled in and returns the object
                // without rethrowing.
                SentrySdk.AddBreadcrumb("PopulateGPUFamilyInfo failed " + ex.Message + " " + ex.InnerException?.Message);
                return gpuInfo;
            }
            return gpuInfo;
        }

        private void GetGPUInformation()
        {
            try
            {
                // Clearing first keeps repeated refreshes from adding duplicates. If the query
                // fails partway through, the list keeps only the controllers added before the
                // failure.
                completeSystemInformation.inputs.gpuInfoList.Clear();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    foreach (var property in searcher.Get())
                    {
                        GPUInfoModel gpuInfo = new GPUInfoModel()
                        {
                            DriverVersion = GetValue(property, "DriverVersion"),
                            Availability = GetValue(property, "Availability"),
                            Name = GetValue(property, "Name"),
                            Description = GetValue(property, "Description"),
                            Status = GetValue(property, "Status"),
                            StatusInfo = GetValue(property, "StatusInfo"),
                            DriverDate = GetValue(property, "DriverDate"),
                            SystemName = GetValue(property, "SystemName"),
                            VideoMemoryType = GetValue(property, "VideoMemoryType"),
                            VideoArchitecture = GetValue(property, "VideoArchitecture"),
                            TimeOfLastReset = GetValue(property, "TimeOfLastReset"),
                            VideoProcessor = GetValue(property, "VideoProcessor"),
                            ConfigManagerErrorCode = GetValue(property, "ConfigManagerErrorCode"),
                            CurrentHorizontalResolution = GetValue(property, "CurrentHorizontalResolution"),
                            CurrentVerticalResolution = GetValue(property, "CurrentVerticalResolution"),
                            LastErrorCode = GetValue(property, "LastErrorCode"),
                            MaxMemorySupported = GetValue(property, "MaxMemorySupported"),
                            DeviceID = GetValue(property, "DeviceID"),
                            AdapterRAM = GetValue(property, "AdapterRAM"),
                            PNPDeviceID = GetValue(property, "PNPDeviceID")
                        };
                        // The returned object is the same instance that went in, now carrying the
                        // vendor, device and revision fields.
                        gpuInfo = PopulateGPUFamilyInfo(gpuInfo.PNPDeviceID, gpuInfo);
                        completeSystemInformation.inputs.gpuInfoList.Add(gpuInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("Can't access gpu information " + ex.Message + " " + ex.InnerException?.Message);
            }
        }

        private void GetMotherboardInfo()
        {
            try
            {
                // Like the other queries, this one clears its list and then adds one model per
                // Win32_BaseBoard object. A failure leaves the list empty or partly filled.
                completeSystemInformation.inputs.motherboardInfoList.Clear();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                {
                    foreach (var property in searcher.Get())
                    {
                        MotherboardInfoModel info = new MotherboardInfoModel()
                        {
                            PartNumber = GetValue(property, "PartNumber"),
                            Manufacturer = GetValue(property, "Manufacturer"),
                            Name = GetValue(property, "Name"),
                            PoweredOn = GetValue(property, "PoweredOn"),
                            Status = GetValue(property, "Status"),
                            Product = GetValue(property, "Product"),
                            SKU = GetValue(property, "SKU"),
                            Version = GetValue(property, "Version")
                        };

                        completeSystemInformation.inputs.motherboardInfoList.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("Can't access motherboard information " + ex.Message + " " + ex.InnerException?.Message);
            }
        }

        private void GetPhysicalMemoryInfo()
        {
            try
            {
                // Produces one entry per memory module, with Capacity and the other numbers kept
                // as their string form.
                completeSystemInformation.inputs.physicalMemoryInfoList.Clear();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory"))
                {
                    foreach (var property in searcher.Get())
                    {
                        PhysicalMemoryInfoModel info = new PhysicalMemoryInfoModel()
                        {
                            Capacity = GetValue(property, "Capacity"),
                            ConfiguredClockSpeed = GetValue(property, "ConfiguredClockSpeed"),
                            Name = GetValue(property, "Name"),
                            ConfiguredVoltage = GetValue(property, "ConfiguredVoltage"),
                            Status = GetValue(property, "Status"),
                            FormFactor = GetValue(property, "FormFactor"),
                            MaxVoltage = GetValue(property, "MaxVoltage"),
                            MemoryType = GetValue(property, "MemoryType"),
                            PoweredOn = GetValue(property, "PoweredOn"),
                            SKU = GetValue(property, "SKU"),
                            Speed = GetValue(property, "Speed"),
                            TypeDetail = GetValue(property, "TypeDetail")
                        };

                        completeSystemInformation.inputs.physicalMemoryInfoList.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("Can't access physical memory information " + ex.Message + " " + ex.InnerException?.Message);
            }
        }


        private void GetProcessorInformation()
        {
            try
            {
                // Produces one entry per object returned by Win32_Processor. Nothing is summed
                // across entries, so NumberOfCores is reported per entry.
                completeSystemInformation.inputs.processorInfoList.Clear();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
                {
                    foreach (var property in searcher.Get())
                    {
                        ProcessorInfoModel procInfo = new ProcessorInfoModel()
                        {
                            Architecture = GetValue(property, "Architecture"),
                            Availability = GetValue(property, "Availability"),
                            CPUStatus = GetValue(property, "CPUStatus"),
                            CurrentClockSpeed = GetValue(property, "CurrentClockSpeed"),
                            Status = GetValue(property, "Status"),
                            CurrentVoltage = GetValue(property, "CurrentVoltage"),
                            Family = GetValue(property, "Family"),
                            SystemName = GetValue(property, "SystemName"),
                            Manufacturer = GetValue(property, "Manufacturer"),
                            NumberOfCores = GetValue(property, "NumberOfCores"),
                            NumberOfEnabledCore = GetValue(property, "NumberOfEnabledCore"),
                            NumberOfLogicalProcessors = GetValue(property, "NumberOfLogicalProcessors"),
                            ConfigManagerErrorCode = GetValue(property, "ConfigManagerErrorCode"),
                            PartNumber = GetValue(property, "PartNumber"),
                            Revision = GetValue(property, "Revision"),
                            ProcessorType = GetValue(property, "ProcessorType"),
                            DeviceID = GetValue(property, "DeviceID"),
                            PNPDeviceID = GetValue(property, "PNPDeviceID"),
                            Name = GetValue(property, "Name"),
                            Caption = GetValue(property, "Caption"),
                            Description = GetValue(property, "Description"),
                        };

                        completeSystemInformation.inputs.processorInfoList.Add(procInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("Can't access processor information " + ex.Message + " " + ex.InnerException?.Message);
            }
        }
        private void GetSoundDeviceInformation()
        {
            try
            {
                // The same clear-then-fill pattern as the other queries, over Win32_SoundDevice.
                completeSystemInformation.inputs.soundDeviceList.Clear();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice"))
                {
                    foreach (var property in searcher.Get())
                    {
                        SoundDeviceInfoModel soundInfo = new SoundDeviceInfoModel()
                        {
                            StatusInfo = GetValue(property, "StatusInfo"),
                            Availability = GetValue(property, "Availability"),
                            Caption = GetValue(property, "Caption"),
                            InstallDate = GetValue(property, "InstallDate"),
                            Status = GetValue(property, "Status"),
                            ProductName = GetValue(property, "ProductName"),
                            Manufacturer = GetValue(property, "Manufacturer"),
                            ConfigManagerErrorCode = GetValue(property, "ConfigManagerErrorCode"),
                            DeviceID = GetValue(property, "DeviceID"),
                            PNPDeviceID = GetValue(property, "PNPDeviceID"),
                            Name = GetValue(property, "Name"),
                            Description = GetValue(property, "Description"),
                        };

                        completeSystemInformation.inputs.soundDeviceList.Add(soundInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("Can't access sound device information " + ex.Message + " " + ex.InnerException?.Message);
            }

        }

        /// <summary>
        /// The lists are created before _initialized is set and before Refresh runs, because
        /// the Get methods clear and fill these lists.
        /// </summary>
        public SystemInfoService()
        {
            completeSystemInformation = new SystemInformationPayload();
            completeSystemInformation.inputs = new SystemInformationData();
            completeSystemInformation.action = "list-system-information";
            // The GPU preference is read only here. Refresh does not update it, so it keeps the
            // value from construction time.
            completeSystemInformation.gpuPreference = GPUPreferencesHelperFunctions.GetGpuPreference();
            completeSystemInformation.inputs.gpuInfoList = new List<GPUInfoModel>();
            completeSystemInformation.inputs.processorInfoList = new List<ProcessorInfoModel>();
            completeSystemInformation.inputs.physicalMemoryInfoList = new List<PhysicalMemoryInfoModel>();
            completeSystemInformation.inputs.motherboardInfoList = new List<MotherboardInfoModel>();
            completeSystemInformation.inputs.soundDeviceList = new List<SoundDeviceInfoModel>();
            _initialized = true;

            Refresh();
        }
        /// <summary>
        /// Runs synchronously. The five WMI queries run one after another on the
        /// calling thread.
        /// </summary>
        public void Refresh()
        {
            // Each query handles its own exceptions, so a failure in one does not stop the later
            // ones from running.
            if (_initialized)
            {
                GetGPUInformation();
                GetProcessorInformation();
                GetPhysicalMemoryInfo();
                GetMotherboardInfo();
                GetSoundDeviceInformation();
            }
        }

        /// <summary>
        /// Returns the payload's own inputs object, not a copy. A later Refresh clears and refills
        /// the same lists the caller is holding.
        /// </summary>
        public SystemInformationData GetSystemInformationDataAfterRefresh()
        {
            Refresh();
            return completeSystemInformation.inputs;
        }

        /// <summary>
        /// Serializes the whole payload, including action and gpuPreference, as it stood after the
        /// last Refresh, without querying again. Returns an empty string when serialization throws.
        /// </summary>
        public string GetSystemInfoForLogging()
        {
            try
            {
                return JsonConvert.SerializeObject(completeSystemInformation);
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("GetSystemInfoForLogging Error" + ex.Message + " " + ex.InnerException?.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// A null property value gives an empty string, and any other value gives its ToString
        /// text, so a numeric count becomes its decimal digits.
        /// </summary>
        private string GetValue(ManagementBaseObject property, string key)
        {
            string value = string.Empty;
            try
            {
                // GetPropertyValue throws when the WMI class has no property with this name. That
                // case is caught below and yields an empty string plus a breadcrumb.
                var paramValue = property.GetPropertyValue(key);
                if (paramValue != null)
                {
                    value = paramValue.ToString();
                }
            }
            catch (Exception ex)
            {
                SentrySdk.AddBreadcrumb("Get value SystemInfoService failed " + ex.Message + " " + ex.InnerException?.Message);
                return value;
            }
            return value;
        }
    }
}
