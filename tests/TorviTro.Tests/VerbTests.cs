/*
 * Checks that the command-line verbs parse to the expected option types and values, and that a
 * MonitorInfo still matches itself after a JSON round trip.
 */
using CommandLine;
using CommonHelpers.GPUPreferencesHelper;
using Newtonsoft.Json;
using Qualanix.Common.Helpers;
using TorviTro;
using Xunit;

namespace TorviTro.Tests
{
    public class VerbTests
    {
        // The verbs in the order Program.Main gives them to the parser.
        private static object Parse(params string[] args)
        {
            // Stays null when parsing fails, because WithParsed only runs on success.
            object parsed = null;
            Parser.Default.ParseArguments<RecordOptions, ListAudioOptions, ListSystemAudioOptions, ListSystemInformation, ListVideoOptions, ListScreenOptions, RegistryOptions>(args)
                .WithParsed(opts => parsed = opts);
            return parsed;
        }

        [Fact]
        public void NoVerbIsRecord()
        {
            // With no verb given, the arguments parse as RecordOptions, "-e" sets Beep, and an
            // option that is not passed, like ResetSettings, stays false.
            var opts = Assert.IsType<RecordOptions>(Parse("-e", "-l", "Human"));
            Assert.True(opts.Beep);
            Assert.Equal(LogFormat.Human, opts.LogFormat);
            Assert.False(opts.ResetSettings);
        }

        [Fact]
        public void SetGpuPreferenceTakesRemove()
        {
            Assert.Equal(GpuPreference.Remove, Assert.IsType<RegistryOptions>(Parse("set-gpu-preference", "-g", "Remove")).Preference);
            // Without -g, parsing fails and the helper returns null.
            Assert.Null(Parse("set-gpu-preference"));
        }

        [Fact]
        public void RememberedMonitorMatchesAfterSaving()
        {
            var monitor = new MonitorInfo { Hmon = (System.IntPtr)42, DeviceName = "\\\\.\\DISPLAY2", MonitorArea = new Windows.Foundation.Rect(1920, 0, 2560, 1440), ScaleFactor = 1.5 };
            // Serializing and deserializing stands in for saving the monitor and loading it again.
            MonitorInfo saved = JsonConvert.DeserializeObject<MonitorInfo>(JsonConvert.SerializeObject(monitor));

            Assert.True(monitor.IsEqualTo(saved));
            // Moving only the area breaks equality, so IsEqualTo compares MonitorArea. A null
            // argument also gives false.
            saved.MonitorArea = new Windows.Foundation.Rect(0, 0, 2560, 1440);
            Assert.False(monitor.IsEqualTo(saved));
            Assert.False(monitor.IsEqualTo(null));
        }
    }
}
