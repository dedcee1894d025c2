/*
 * Sends app errors and breadcrumbs to Sentry, and holds back reports once an error is recognized
 * as user-side. Construction starts the SDK with ConfigureSentry and sets the user identity; after
 * that, LogMessage adds breadcrumbs and CaptureException decides whether to send. Both methods
 * feed the shared isUserErrorTrigger flag: matching text sets it, and once set it stays set and
 * blocks every later CaptureException. Before an exception is sent, recent Windows error events
 * and hardware details are attached to the global scope, so they go with that event and any later
 * ones.
 */
using CommonHelpers.ErrorCode;
using CommonHelpers.ServiceLocator;
using CommonHelpers.SystemInfoService;
using CommonHelpers.SystemInfoService.Models;
using Sentry;
using System;
using System.Collections.Generic;

namespace CommonHelpers.LoggingService
{


    /// <summary>
    /// Handles all event logging for the app
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Stays set for the lifetime of the instance: LogMessage and CaptureException set it,
        /// nothing resets it, and CaptureException and IsUserErrorTrigger read it.
        /// </summary>
        bool isUserErrorTrigger;

        #region GPU/CPU/RAM/Mother/Sys Info

        bool isInitialized = false;

        /// <summary>
        /// SentrySdk.Init has to run first so the ConfigureScope call below applies to a started
        /// SDK. The user identity comes from two environment variables, and each value is null when
        /// its variable is unset.
        /// </summary>
        void Initialize()
        {
            SentrySdk.Init(ConfigureSentry);
            string email = System.Environment.GetEnvironmentVariable("GALROTEC_USER_EMAIL");
            string userId = System.Environment.GetEnvironmentVariable("GALROTEC_USER_ID");
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser
                {
                    Email = email,
                    Id = userId
                };
            });
        }

        /// <summary>
        /// Reports true after any logged message or captured exception has matched the user-error
        /// list.
        /// </summary>
        public bool IsUserErrorTrigger()
        {
            return isUserErrorTrigger;
        }
        /// <summary>
        /// The tag goes on the global scope, so it is attached to every event sent after this call
        /// until the same key is set again.
        /// </summary>
        public void LogAsScopeTag(string key, string value)
        {
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag(key, value);
            });
        }

        /// <summary>
        /// All five lists must be non-null, since Count is read on each one. Each element becomes
        /// its own context, named by category and index: two adapters give "gpu 0" and "gpu 1".
        /// Assigning by key replaces a context of the same name left by an earlier call.
        /// </summary>
        public void ConfigureSentryScopeSystemInfo(SystemInformationData systemInfo)
        {

            SentrySdk.ConfigureScope(scope =>
            {
                for (int i = 0; i < systemInfo.gpuInfoList.Count; i++)
                {
                    // The anonymous object reads each model field, so Sentry shows the values
                    // under these property names.
                    scope.Contexts["gpu " + i] = new
                    {
                        DriverVersion = systemInfo.gpuInfoList[i].DriverVersion,
                        Availability = systemInfo.gpuInfoList[i].Availability,
                        Name = systemInfo.gpuInfoList[i].Name,
                        Description = systemInfo.gpuInfoList[i].Description,
                        Status = systemInfo.gpuInfoList[i].Status,
                        StatusInfo = systemInfo.gpuInfoList[i].StatusInfo,
                        DriverDate = systemInfo.gpuInfoList[i].DriverDate,
                        SystemName = systemInfo.gpuInfoList[i].SystemName,
                        VideoMemoryType = systemInfo.gpuInfoList[i].VideoMemoryType,
                        VideoArchitecture = systemInfo.gpuInfoList[i].VideoArchitecture,
                        TimeOfLastReset = systemInfo.gpuInfoList[i].TimeOfLastReset,
                        VideoProcessor = systemInfo.gpuInfoList[i].VideoProcessor,
                        ConfigManagerErrorCode = systemInfo.gpuInfoList[i].ConfigManagerErrorCode,
                        CurrentHorizontalResolution = systemInfo.gpuInfoList[i].CurrentHorizontalResolution,
                        CurrentVerticalResolution = systemInfo.gpuInfoList[i].CurrentVerticalResolution,
                        LastErrorCode = systemInfo.gpuInfoList[i].LastErrorCode,
                        MaxMemorySupported = systemInfo.gpuInfoList[i].MaxMemorySupported,
                        DeviceID = systemInfo.gpuInfoList[i].DeviceID,
                        AdapterRAM = systemInfo.gpuInfoList[i].AdapterRAM,
                        PNPDeviceID = systemInfo.gpuInfoList[i].PNPDeviceID,
                        VendorID = systemInfo.gpuInfoList[i].VendorID,
                        GPUID = systemInfo.gpuInfoList[i].GPUID,
                        DeviceRevision = systemInfo.gpuInfoList[i].DeviceRevision,
                    };
                }
            });

            // Processors follow the same pattern, with one "processor N" context per entry.
            SentrySdk.ConfigureScope(scope =>
            {
                for (int i = 0; i < systemInfo.processorInfoList.Count; i++)
                {
                    scope.Contexts["processor " + i] = new
                    {
                        Availability = systemInfo.processorInfoList[i].Availability,
                        Name = systemInfo.processorInfoList[i].Name,
                        Description = systemInfo.processorInfoList[i].Description,
                        Status = systemInfo.processorInfoList[i].Status,
                        Architecture = systemInfo.processorInfoList[i].Architecture,
                        CPUStatus = systemInfo.processorInfoList[i].CPUStatus,
                        SystemName = systemInfo.processorInfoList[i].SystemName,
                        CurrentClockSpeed = systemInfo.processorInfoList[i].CurrentClockSpeed,
                        CurrentVoltage = systemInfo.processorInfoList[i].CurrentVoltage,
                        Family = systemInfo.processorInfoList[i].Family,
                        Manufacturer = systemInfo.processorInfoList[i].Manufacturer,
                        ConfigManagerErrorCode = systemInfo.processorInfoList[i].ConfigManagerErrorCode,
                        NumberOfCores = systemInfo.processorInfoList[i].NumberOfCores,
                        NumberOfEnabledCore = systemInfo.processorInfoList[i].NumberOfEnabledCore,
                        NumberOfLogicalProcessors = systemInfo.processorInfoList[i].NumberOfLogicalProcessors,
                        PartNumber = systemInfo.processorInfoList[i].PartNumber,
                        DeviceID = systemInfo.processorInfoList[i].DeviceID,
                        Revision = systemInfo.processorInfoList[i].Revision,
                        PNPDeviceID = systemInfo.processorInfoList[i].PNPDeviceID,
                        ProcessorType = systemInfo.processorInfoList[i].ProcessorType,
                        Caption = systemInfo.processorInfoList[i].Caption,
                    };
                }
            });

            // Memory modules become "ram N" contexts, one per list entry.
            SentrySdk.ConfigureScope(scope =>
            {
                for (int i = 0; i < systemInfo.physicalMemoryInfoList.Count; i++)
                {
                    scope.Contexts["ram " + i] = new
                    {
                        Capacity = systemInfo.physicalMemoryInfoList[i].Capacity,
                        ConfiguredClockSpeed = systemInfo.physicalMemoryInfoList[i].ConfiguredClockSpeed,
                        Name = systemInfo.physicalMemoryInfoList[i].Name,
                        ConfiguredVoltage = systemInfo.physicalMemoryInfoList[i].ConfiguredVoltage,
                        Status = systemInfo.physicalMemoryInfoList[i].Status,
                        FormFactor = systemInfo.physicalMemoryInfoList[i].FormFactor,
                        MaxVoltage = systemInfo.physicalMemoryInfoList[i].MaxVoltage,
                        MemoryType = systemInfo.physicalMemoryInfoList[i].MemoryType,
                        PoweredOn = systemInfo.physicalMemoryInfoList[i].PoweredOn,
                        SKU = systemInfo.physicalMemoryInfoList[i].SKU,
                        Speed = systemInfo.physicalMemoryInfoList[i].Speed,
                        TypeDetail = systemInfo.physicalMemoryInfoList[i].TypeDetail,
                    };
                }
            });

            // Motherboards become "motherboard N" contexts.
            SentrySdk.ConfigureScope(scope =>
            {
                for (int i = 0; i < systemInfo.motherboardInfoList.Count; i++)
                {
                    scope.Contexts["motherboard " + i] = new
                    {
                        PartNumber = systemInfo.motherboardInfoList[i].PartNumber,
                        Manufacturer = systemInfo.motherboardInfoList[i].Manufacturer,
                        Name = systemInfo.motherboardInfoList[i].Name,
                        PoweredOn = systemInfo.motherboardInfoList[i].PoweredOn,
                        Status = systemInfo.motherboardInfoList[i].Status,
                        Product = systemInfo.motherboardInfoList[i].Product,
                        SKU = systemInfo.motherboardInfoList[i].SKU,
                        Version = systemInfo.motherboardInfoList[i].Version,
                    };
                }
            });

            // Sound devices become "sound device N" contexts.
            SentrySdk.ConfigureScope(scope =>
            {
                for (int i = 0; i < systemInfo.soundDeviceList.Count; i++)
                {
                    scope.Contexts["sound device " + i] = new
                    {
                        StatusInfo = systemInfo.soundDeviceList[i].StatusInfo,
                        Availability = systemInfo.soundDeviceList[i].Availability,
                        Caption = systemInfo.soundDeviceList[i].Caption,
                        InstallDate = systemInfo.soundDeviceList[i].InstallDate,
                        Status = systemInfo.soundDeviceList[i].Status,
                        ProductName = systemInfo.soundDeviceList[i].ProductName,
                        Manufacturer = systemInfo.soundDeviceList[i].Manufacturer,
                        ConfigManagerErrorCode = systemInfo.soundDeviceList[i].ConfigManagerErrorCode,
                        DeviceID = systemInfo.soundDeviceList[i].DeviceID,
                        PNPDeviceID = systemInfo.soundDeviceList[i].PNPDeviceID,
                        Name = systemInfo.soundDeviceList[i].Name,
                        Description = systemInfo.soundDeviceList[i].Description,
                    };
                }
            });
        }

        #endregion

        #region Event Logging

        /// <summary>
        /// The description joins the type name, message and inner message with spaces, so the type
        /// name alone can match. For example, UnauthorizedAccessException contains "Unauthorized",
        /// so it is never sent.
        /// </summary>
        public void CaptureException(Exception e)
        {
            string errorDescription = e.GetType().Name + " " + e.Message + " " + e.InnerException?.Message;
            // An exception is reported only when its text is not a user error and no earlier user
            // error has been seen.
            if (!ErrorCodeStrings.IsUserInducedError(errorDescription) && !isUserErrorTrigger)
            {
                // Breadcrumbs and contexts have to be added before SentrySdk.CaptureException,
                // because the event is built from the scope as it stands at capture time.
                ErrorCodeStrings.GetEventViewerLogs(10);
                // System information is fetched through the service locator on every report.
                ConfigureSentryScopeSystemInfo(ServiceLocator.ServiceLocator.Instance.GetService<ISystemInfoService>()
                    .GetSystemInformationDataAfterRefresh());
                SentrySdk.CaptureException(e);
            }
            else
            {
                // Also reached when the flag was already set, so once any user error has been
                // seen, no later exception is sent.
                isUserErrorTrigger = true;
            }
        }

        /// <summary>
        /// The breadcrumb is always recorded; the user-error check only affects later
        /// CaptureException calls. A null message checks as false.
        /// </summary>
        public void LogMessage(string message, BreadcrumbLevel level, string category = null, string type = null,
            IDictionary<string, string> data = null)
        {
            if (ErrorCodeStrings.IsUserInducedError(message))
            {
                isUserErrorTrigger = true;
            }
            SentrySdk.AddBreadcrumb(message, category, type, data, level);
        }

        #endregion

        #region Ctor

        /// <summary>
        /// Starts the SDK during construction, so the instance registered by ServiceLocator is
        /// ready before any logging call.
        /// </summary>
        public LoggingService()
        {
            if (!isInitialized)
            {
                Initialize();
                isInitialized = true;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Passed to SentrySdk.Init. The release comes from the entry assembly version, so each
        /// event is labelled with the running app's version.
        /// </summary>
        private static void ConfigureSentry(SentryOptions options)
        {
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

            options.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";

            options.Release = version.ToString();

            options.StackTraceMode = StackTraceMode.Enhanced;

            // SendDefaultPii lets the SDK attach the personal data it collects by default.
            // ShutdownTimeout gives queued events up to five seconds to go out when the SDK shuts
            // down.
            options.SendDefaultPii = true;

            options.ShutdownTimeout = TimeSpan.FromSeconds(5);
            
        }

        #endregion
    }
}
