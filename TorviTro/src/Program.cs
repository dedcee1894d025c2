/*
 * Command-line entry point that acts on the parsed verb. The record verb first checks that
 * required native libraries load and logs hardware and GPU-preference details in the background.
 * It then runs the App and returns its exit code; missing libraries are reported and, when the
 * options ask for it, stop the start with an error. The list verbs print one device list per run,
 * the system-information verb prints a system info string, and the registry verb sets or removes
 * the stored GPU preference and prints what it reads back. Any exception escaping the verb
 * handlers is printed as JSON and makes the exit code Error.
 */
using CommandLine;
using System;
using System.Threading.Tasks;
using CommonHelpers;
using CommonHelpers.LoggingService;
using CommonHelpers.Models;
using CommonHelpers.SystemInfoService;
using System.Collections.Generic;
using System.Management;
using Kernel32 = CommonHelpers.Kernel32;
using ServiceLocator = CommonHelpers.ServiceLocator;

namespace TorviTro
{
    /// <summary>
    /// Chooses which enumerator call ListDevices makes and the action name it prints; Video is
    /// handled by the final else branch.
    /// </summary>
    enum DeviceType
    {
        Audio,
        SystemAudio,
        Video,
        Monitors
    }

    /// <summary>
    /// Process exit codes. Main itself sets only Success and Error, while the record verb returns
    /// whatever app.Run() gives.
    /// </summary>
    enum ExitCode
    {
        Success = 0,
        Dismissed = 1,
        Error = 2,
    }

    class Program
    {
        /// <summary>
        /// Tries to load each listed native library and returns the ones that fail, keyed by file
        /// name, with the value "False" from the bool's ToString. An empty dictionary means all of
        /// them loaded; if only dxgi.dll fails, the result is {"dxgi.dll": "False"}. If a load test
        /// throws, the exception is captured and the entries found so far are returned.
        /// </summary>
        private static Dictionary<string,string> FindImportantDLLs()
        {
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Starting FindImportantDLLs");
            Dictionary<string,string> missingDlls = new Dictionary<string,string>();
           
            try
            {
                //Library calls that we need. If these are missing, the CLI will not be able to perform recordings, so catch immediately.
                string[] importantDlls = { "mf.dll", "Mfplat.dll", "mfreadwrite.dll", "MFSRCSNK.dll", "dxva2.dll", "evr.dll", "vcruntime140.dll", "vcruntime140_1.dll", "vccorlib140.dll", "concrt140.dll", "msvcp140.dll", "D3D11.dll", "dxgi.dll"};

                foreach (var currentLib in importantDlls)
                {
                    Boolean loaded = Kernel32.TestLibraryLoads(currentLib);

                    if (!loaded)
                    {
                        // The names in the list are unique, so this Add never meets a duplicate
                        // key.
                        missingDlls.Add(currentLib,loaded.ToString());
                    }
                }
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Exiting FindImportantDLLs");
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
            
            return missingDlls;
        }

        /// <summary>
        /// Logs each missing name to the logging service, then prints one MissingDLLsLogEntry with
        /// action "error" to standard output, in human or JSON form as the options say. Only the
        /// keys of dllStatus are used. Failures are captured rather than thrown, so a reporting
        /// error does not interrupt Main.
        /// </summary>
        private static void logMissingDLLs(Dictionary<string, string> dllStatus,RecordOptions opts)
        {
            try
            {
                List<string> missingDlls = new List<string>();

                foreach(var dll in dllStatus.Keys)
                {
                    missingDlls.Add(dll);
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Missing Dlls: " + dll);
                }

                // Same formatter choice as GetLogger, made here from the record options.
                IFormatter formatter = opts.LogFormat == LogFormat.Human ? new HumanFormatter() : new JsonFormatter(opts.PrettyPrint);

                Logger logger = new Logger(Console.Out, formatter);

                logger.LogEntry(new MissingDLLsLogEntry(){MissingDllList = missingDlls, Action = "error"});
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }
        /// <summary>
        /// Enumerates one kind of device and prints a single DeviceListLogEntry whose Action is
        /// "list-&lt;kind&gt;-inputs"; DeviceType.Monitors gives "list-screen-inputs" and
        /// DeviceType.Video gives "list-video-inputs". Any failure, including one raised by the
        /// enumeration task, is captured by the logging service and nothing is printed.
        /// </summary>
        private static void ListDevices(DeviceType deviceType, Logger logger)
        {
            try
            {
                var action = string.Empty;
                Task<IDictionary<string, IDCCaptureDevice>> devicesPromise;
                if (deviceType == DeviceType.Audio)
                {
                    devicesPromise = ServiceLocator.ServiceLocator.Instance.GetService<IEnnumeratorService>().GetMicrophoneDevices();
                    action = "audio";
                }
                else if (deviceType == DeviceType.SystemAudio)
                {
                    devicesPromise = ServiceLocator.ServiceLocator.Instance.GetService<IEnnumeratorService>().GetAudioLoopbackDevices();
                    action = "system-audio";
                }
                else if (deviceType == DeviceType.Monitors)
                {
                    // Screen enumeration returns its result directly, so it is wrapped in a
                    // completed task to share the wait below with the other device kinds.
                    devicesPromise = Task.FromResult(ServiceLocator.ServiceLocator.Instance.GetService<IEnnumeratorService>().GetScreenDevices());
                    action = "screen";
                }
                else
                {
                    devicesPromise = ServiceLocator.ServiceLocator.Instance.GetService<IEnnumeratorService>().GetCameraDevices();
                    action = "video";
                }

                // render to synchronize. enumeration tends to be fast for audio/video so the task should be complete--in theory--by the time we reach Wait().
                devicesPromise.Wait();
                IDictionary<string, IDCCaptureDevice> devices = devicesPromise.Result;

                // Only the dictionary's values are printed; the keys are dropped.
                List<IDCCaptureDevice> inputs = new List<IDCCaptureDevice>();
                foreach(KeyValuePair<string,IDCCaptureDevice> device in devices)
                {
                    inputs.Add(device.Value);
                }

                DeviceListLogEntry devicelogEntry = new DeviceListLogEntry
                {
                    Action = "list-" + action + "-inputs",
                    Inputs = inputs,
                };

                logger.LogEntry(devicelogEntry);
            }
            catch (Exception e){
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }

        /// <summary>
        /// Builds a logger on standard output with either a human-readable formatter or a JSON one,
        /// optionally pretty-printed, as the parsed options choose.
        /// </summary>
        private static Logger GetLogger(BaseOptions opts)
        {
            IFormatter formatter = opts.LogFormat == LogFormat.Human ? new HumanFormatter() : new JsonFormatter(opts.PrettyPrint);
            return new Logger(Console.Out, formatter);
        }

        /// <summary>
        /// Gathers processor, motherboard, GPU-preference and GPU-adapter details on four pool
        /// tasks that run at the same time, then blocks on their results and logs them as
        /// breadcrumbs. Each task handles its own failure: processor and board fall back to null,
        /// logged as "(unk)", and the GPU preference becomes "Error: " followed by the message.
        /// </summary>
        private static void SetCrumbs(RecordOptions opts)
        {
            //use the crumbs the make things processing query friendly

            Task<string> procInfoTask = Task.Run(() => {
                string val = null;
                try
                {
                    val = GetProcessorInfo();
                }
                catch (Exception e)
                {
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Not able to find Processor Info "+e.Message + " "+e.InnerException?.Message);        
                }
                return val;
                });

            Task<string> boardTask = Task.Run(() => {
                string val = null;
                try
                {
                    val = GetMotherboardManufacturer();
                }
                catch(Exception e)
                {
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Not able to find GetMotherboardManufacturer "+e.Message + " "+e.InnerException?.Message);        
                }
                return val;
            });
        
            Task<string> gpuPrefTask = Task.Run(() => {
                string val = null;
                try
                {
                    // A preference that reads back as null is logged as "(not set)".
                    val = CommonHelpers.GPUPreferencesHelper.GPUPreferencesHelperFunctions.GetGpuPreference()?.ToString() ?? "(not set)";
                }
                catch(Exception e)
                {
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Not able to find GpuPreference "+e.Message + " "+e.InnerException?.Message);        
                    val = "Error: " +e.Message;
                }
                return val;
            });

            // Each adapter description is keyed by its position, so two adapters give the keys
            // "[0]" and "[1]" and a GPUAdapterCount of "2".
            Task<Dictionary<string,string>> gpuInfoTask = Task.Run(()=>{

                //https://stackoverflow.com/a/6671210
                Dictionary<string,string> val = null;
                try
                {
                    IList<string> gpuInfo = GetGPUInformation();
                    val = new Dictionary<string,string>();
                    foreach (var current in gpuInfo)
                    {
                        // val.Count is read before the Add, so it equals the zero-based index of
                        // this entry.
                        val.Add($"[{val.Count}]",current);
                    }
                }
                catch(Exception e)
                {
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                }
                return val;
            });

           
            // The GPU breadcrumb is written only when at least one adapter was found; Result
            // blocks until the query finishes.
            if(gpuInfoTask != null && gpuInfoTask.Result.Count >0) {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("GPU Information",breadcrumbTag:"gpu",extraProperties:gpuInfoTask.Result);
            }


            // Each Result read here waits for its task, so this message is logged only after all
            // four queries have ended.
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Recorder starting", breadcrumbTag: "info",
                                                extraProperties:new Dictionary<string,string>
                                                {
                                                    {"Beep",opts.Beep.ToString()},
                                                    {"GpuPreferenceKey",gpuPrefTask.Result},
                                                    {"GPUAdapterCount",gpuInfoTask?.Result?.Count.ToString() ?? "(unk)"},
                                                    {"LogicalProcessorCount",Environment.ProcessorCount.ToString()},
                                                    {"MotherboardManufacturer",boardTask.Result ?? "(unk)"},
                                                    {"ProcessorInfo",procInfoTask.Result ?? "(unk)"}
                                                });
        }

        /// <summary>
        /// Puts the main thread in a single-threaded apartment, which the WPF App run by the record
        /// verb requires.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Stays Success unless app.Run() returns another value or an error path sets Error.
            int exitCode = (int)ExitCode.Success;

            try
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Starting Main");
                // Both values are optional and appear only in the start message, shown as "N/A"
                // when unset.
                string email = Environment.GetEnvironmentVariable("GALROTEC_USER_EMAIL");
                string userId = Environment.GetEnvironmentVariable("GALROTEC_USER_ID");


                // A WithParsed callback runs only when the parsed verb matches its options type,
                // so at most one of the branches below executes in a run.
                Parser.Default.ParseArguments<RecordOptions, ListAudioOptions, ListSystemAudioOptions, ListSystemInformation, ListVideoOptions ,ListScreenOptions,RegistryOptions>(args)
                    .WithParsed<RecordOptions>(opts =>
                    {
                        Logger logger = GetLogger(opts);
                        logger.Log($"Galrotec Recorder starting for user {userId ?? "N/A"} ({email ?? "N/A"})");

                        try
                        {
                            // Registered before any other work, so unhandled exceptions raised
                            // later in the process are captured and printed to standard output as
                            // well.
                            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                            {
                                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e.ExceptionObject as Exception);
                                logger.Exception(e.ExceptionObject as Exception, ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().IsUserErrorTrigger());
                            };

                            // Started on the pool so the library check and the diagnostic
                            // gathering below run side by side.
                            Task<Dictionary<string,string>> dllPromise = Task.Run(()=>FindImportantDLLs());

                            // Not awaited: the diagnostics are logged whenever they finish and do
                            // not hold up startup.
                            Task.Run(()=>{
                                SetCrumbs(opts);
                            });

                            // Result blocks until the library check ends; the dictionary of failed
                            // libraries becomes this breadcrumb's extra properties.
                            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("DLL Check",breadcrumbTag:"info",extraProperties:dllPromise.Result);

                            if ( dllPromise.Result.Count > 0)
                            {
                                logMissingDLLs(dllPromise.Result, opts);
                                // Without FailOnMissingLibs, missing libraries are only reported
                                // and the App still starts.
                                if (opts.FailOnMissingLibs)
                                {   
                                    // The two catches below both capture, print and set Error, so
                                    // the outcome is the same whichever one receives this
                                    // exception.
                                    throw new MissingDLLException(dllPromise.Result.Keys);
                                }
                            }

                            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Starting the WPF app");
                            
                            App app = new App(opts);
                            // exitCode is set from the app; if the app fails to start, the caught
                            // exception sets it to Error.
                            exitCode = app.Run();
                        }
                        catch (TorviTroException e)
                        { 
                            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                            logger.Exception(e, ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().IsUserErrorTrigger());
                            exitCode = (int)ExitCode.Error;
                        }
                        catch (Exception e)
                        {
                            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                            logger.Exception(e, ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().IsUserErrorTrigger());
                            exitCode = (int)ExitCode.Error;
                        }
                    }).WithParsed<ListAudioOptions>(opts=>
                    {
                        // ListDevices captures its own errors, so none of them reach the outer
                        // catch.
                        ListDevices(DeviceType.Audio, GetLogger(opts));
                    }).WithParsed<ListSystemAudioOptions>(opts=>{

                            ListDevices(DeviceType.SystemAudio, GetLogger(opts));

                    }).WithParsed<ListSystemInformation>(opts => {

                        // Written as a plain line, not through the formatter-based Logger.
                        Console.Out.WriteLine(ServiceLocator.ServiceLocator.Instance.GetService<ISystemInfoService>().GetSystemInfoForLogging());

                        }).WithParsed<ListVideoOptions>(opts => {
                        ListDevices(DeviceType.Video, GetLogger(opts));
                    }).WithParsed<ListScreenOptions>(opts=>{
                        ListDevices(DeviceType.Monitors, GetLogger(opts));
                    }).WithParsed<RegistryOptions>(opts =>
                    {
                        Logger logger = GetLogger(opts);
                        try
                        {
                            // Remove deletes the stored preference instead of writing a value.
                            if (opts.Preference == CommonHelpers.GPUPreferencesHelper.GpuPreference.Remove)
                            {
                                CommonHelpers.GPUPreferencesHelper.GPUPreferencesHelperFunctions.DeleteGpuPreference();
                            }
                            else
                            {
                                CommonHelpers.GPUPreferencesHelper.GPUPreferencesHelperFunctions.SetGpuPreference(opts.Preference);
                            }
                            
                            // Reads the preference back after the change, so the output shows what
                            // is now stored, or "(not set)" when the read gives null.
                            logger.Log("Readback: " + (CommonHelpers.GPUPreferencesHelper.GPUPreferencesHelperFunctions.GetGpuPreference() ?? "(not set)"));
                        }
                        catch (Exception e)
                        {
                            // Printed only; exitCode is not changed in this branch.
                            logger.Exception(e, ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().IsUserErrorTrigger());
                        }
                });

                
            }
            catch (Exception e)
            {
                try
                {
                    // A last-resort report for exceptions that escape the verb handlers; no
                    // options exist at this point, so compact JSON on standard output is used.
                    Logger logger = new Logger(Console.Out, new JsonFormatter(false));
                    logger.Exception(e, ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().IsUserErrorTrigger());
                    CommonHelpers.ErrorCode.ErrorCodeStrings.GetEventViewerLogs(10);

                    exitCode = (int)ExitCode.Error;
                }
                catch (Exception)
                {
                    // Even when the report itself fails, the process still exits with Error.
                    return (int)ExitCode.Error;
                }

            }

            return exitCode;
        }
        /// <summary>
        /// Returns one string per Win32_VideoController instance, made of "Property=value" pairs
        /// for the nine listed properties joined by "/", such as
        /// "Name=&lt;name&gt;/Availability=&lt;value&gt;/...". A property whose value is null
        /// prints with nothing after the equals sign. If the WMI query fails, the error is logged
        /// and the adapters read so far are returned, possibly none.
        /// </summary>
        private static IList<string> GetGPUInformation()
       {
            var gpunames = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {   //https://stackoverflow.com/a/6671210

                        var properties = new List<string>();
                        var detail = new List<string>();
                        properties.Add("Name");
                        properties.Add("Availability");
                        properties.Add("AdapterRAM");
                        properties.Add("VideoProcessor");
                        properties.Add("VideoArchitecture");
                        properties.Add("VideoMemoryType");
                        properties.Add("DriverVersion");
                        
                        properties.Add("CurrentHorizontalResolution");
                        properties.Add("CurrentVerticalResolution");
                        
                        foreach ( var current in properties)
                        {
                            // String.Format writes a null argument as an empty string, so a null
                            // property gives an entry like "AdapterRAM=".
                            detail.Add(string.Format("{0}={1}",current,mo[current]));
                        }

                        gpunames.Add(String.Join("/", detail));
                    }
                }
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Cant access gpu information "+e.Message + " "+e.InnerException?.Message);        
            }
            
            return gpunames;
       }



       /// <summary>
       /// Returns "Manufacturer=&lt;value&gt;/Model=&lt;value&gt;" for the first Win32_BaseBoard
       /// instance only, with "(unk)" in place of a null property. It returns null when the query
       /// yields nothing or fails.
       /// </summary>
       private static string GetMotherboardManufacturer()
       {
            //https://stackoverflow.com/a/144743
            try
            {
                using(ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject qResult in searcher.Get())
                    {
                        // Returning from inside the using block still disposes the searcher.
                        return string.Format("Manufacturer={0}/Model={1}",
                            qResult["Manufacturer"] ?? "(unk)",
                            qResult["Model"] ?? "(unk)"
                        );
                    }
                }
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Cant access motherboard info "+e.Message + " "+e.InnerException?.Message);        
            }
            
            return null;
       }

       /// <summary>
       /// Builds the same kind of string for the first Win32_Processor instance only, so on a
       /// machine with several processors the others are ignored. It returns null when there is no
       /// result or the query fails.
       /// </summary>
       private static string GetProcessorInfo()
       {
            //https://stackoverflow.com/a/28193572
            try
            {
                using(ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor "))
                {
                    foreach (ManagementObject qResult in searcher.Get())
                    {
                        return string.Format("Manufacturer={0}/Name={1}",
                            qResult["Manufacturer"] ?? "(unk)",
                            qResult["Name"] ?? "(unk)"
                        );
                    }
                }
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Cant access processor information "+e.Message + " "+e.InnerException?.Message);        
            }
            
            return null;
       }
    }
}
