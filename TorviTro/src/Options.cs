namespace TorviTro
{
    using Sentry;
    using System.Management;
    using System.Collections.Generic;
    using CommandLine;
    using CommonHelpers.ServiceLocator;
    using CommonHelpers.LoggingService;
    using CommonHelpers;
    using CommonHelpers.GPUPreferencesHelper;

    /// <summary>
    /// Options shared by every verb.
    /// </summary>
    public class BaseOptions
    {
        [CommandLine.Option('p', "pretty-print", Required = false, Default = false, HelpText = "Pretty print all JSON output")]
        public bool PrettyPrint { get; set; }

        [CommandLine.Option('l', "log-format", Required = false, Default = LogFormat.Json, HelpText = "Log format (Json/Human)")]
        public LogFormat LogFormat { get; set; }

    }

    /// <summary>
    /// isDefault makes this verb run when no verb name is given on the command line.
    /// </summary>
    [CommandLine.Verb("record", isDefault: true, HelpText = "Starts the recording process")]
    public class RecordOptions : BaseOptions
    {
        [CommandLine.Option('e', "beep", Required = false, Default = false, HelpText = "Emit audible beep when recording starts")]
        public bool Beep { get; set; }

        [CommandLine.Option('z', "fail-on-missing-libs", Required = false, Default = false, HelpText = "Fail if libs check reports missing libraries")]
        public bool FailOnMissingLibs { get; set; }

        [CommandLine.Option('r', "reset-settings", Required = false, Default = false, HelpText = "Ignore saved settings")]
        public bool ResetSettings { get; set; }
    }

    [CommandLine.Verb("list-audio-inputs", HelpText = "List available audio devices")]
    class ListAudioOptions : BaseOptions
    {

    }


    [CommandLine.Verb("list-system-information", HelpText = "Print entire system information")]
    class ListSystemInformation : BaseOptions
    { }


    [CommandLine.Verb("list-system-audio-inputs", HelpText = "List available system audio devices")]
    class ListSystemAudioOptions : BaseOptions
    {  }

    [CommandLine.Verb("list-screen-inputs", HelpText = "List available monitors")]
    class ListScreenOptions : BaseOptions
    {  }


    [CommandLine.Verb("list-video-inputs", HelpText = "List available video devices")]
    class ListVideoOptions : BaseOptions
    {  }

    /// <summary>
    /// Remove is one of the accepted values, besides the three preference levels.
    /// </summary>
    [CommandLine.Verb("set-gpu-preference", HelpText = "Sets/unsets the GPU performance preference registry key")]
    class RegistryOptions : BaseOptions
    {
        [CommandLine.Option('g', "gpu-preference", Required = true, HelpText = "GPU preference (Remove/Unspecified/MaxPerformance/PowerSave)")]
        public GpuPreference Preference { get; set; }
    }
}
