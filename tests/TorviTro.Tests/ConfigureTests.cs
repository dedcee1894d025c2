using System.Text.Json;
using CommonHelpers.Models;
using TorviTro;
using Xunit;

namespace TorviTro.Tests
{
    public class ConfigureTests
    {
        // The controller's own path: one stdin line into Command, its properties into FromJson.
        private static Configuration Configure(string line)
        {
            Command cmd = JsonSerializer.Deserialize<Command>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Assert.Equal("configure", cmd.Action);
            return Configuration.FromJson(cmd.Properties);
        }

        private const string Sections =
            "\"microphone_audio\":{\"device_id\":\"mic\",\"output_file\":\"C:\\\\out\\\\mic.wav\",\"recording_type\":\"mono\"}," +
            "\"system_audio\":{\"output_file\":\"C:\\\\out\\\\sys.wav\"}," +
            "\"camera\":{\"device_id\":\"cam\",\"output_file\":\"C:\\\\out\\\\cam.mp4\",\"hide_camera_bubble_during_recording\":true}," +
            "\"video\":{\"output_file\":\"C:\\\\out\\\\screen.mp4\",\"screen_id\":\"\\\\\\\\.\\\\DISPLAY1\",\"max_height\":1080}," +
            "\"volume_configuration\":{\"interval\":250}";

        [Fact]
        public void ScreenModeKeepsEverySection()
        {
            Configuration cfg = Configure("{\"action\":\"configure\",\"mode\":\"screen\"," + Sections + "}");

            Assert.Equal(RecordMode.Screen, cfg.RecordMode);
            Assert.Equal("\\\\.\\DISPLAY1", cfg.Screen.Monitor);
            Assert.Equal(1080u, cfg.Screen.MaxHeight);
            Assert.Null(cfg.Screen.MaxWidth);
            Assert.Null(cfg.Screen.HardwareAcceleration);
            Assert.True(cfg.Camera.EditorModeScreenRecording);
            Assert.Equal(0u, cfg.Camera.CameraPreviewSizePercentage);
            Assert.Equal(250u, cfg.VolumeConfig.Interval);
            Assert.Equal(AudioRecordMode.Mono, cfg.DeviceAudio.AudioRecordType);
            Assert.Equal(AudioRecordMode.Multichannel, cfg.SystemAudio.AudioRecordType);
            Assert.False(cfg.SystemAudio.Enabled);
            Assert.True(cfg.SystemAudio.Record);
        }

        [Theory]
        [InlineData("camera")]
        [InlineData("video")]
        public void CameraModesDropTheScreen(string mode)
        {
            Configuration cfg = Configure("{\"action\":\"configure\",\"mode\":\"" + mode + "\"," + Sections + "}");

            Assert.Equal(RecordMode.Video, cfg.RecordMode);
            Assert.Null(cfg.Screen);
            Assert.NotNull(cfg.Camera);
        }

        [Fact]
        public void AudioModeDropsScreenAndCamera()
        {
            Configuration cfg = Configure("{\"action\":\"configure\",\"mode\":\"audio\"," + Sections + "}");

            Assert.Equal(RecordMode.Audio, cfg.RecordMode);
            Assert.Null(cfg.Screen);
            Assert.Null(cfg.Camera);
            Assert.NotNull(cfg.DeviceAudio);
        }

        [Fact]
        public void ReadsHardwareAccelerationAndAnEmptyVolumeSection()
        {
            Configuration cfg = Configure("{\"action\":\"configure\",\"mode\":\"screen\",\"video\":{\"output_file\":\"a.mp4\",\"hardware_acceleration\":false},\"volume_configuration\":{}}");

            Assert.False(cfg.Screen.HardwareAcceleration);
            Assert.Equal(0u, cfg.VolumeConfig.Interval);
        }

        [Fact]
        public void MissingModeIsRejected()
        {
            Assert.Throws<InvalidConfigurationException>(() => Configure("{\"action\":\"configure\"," + Sections + "}"));
            Assert.Throws<InvalidConfigurationException>(() => Configure("{\"action\":\"configure\",\"mode\":null}"));
        }

        [Fact]
        public void JsonNullSectionCountsAsAbsent()
        {
            Configuration cfg = Configure("{\"action\":\"configure\",\"mode\":\"screen\",\"camera\":null,\"video\":null,\"microphone_audio\":{\"device_id\":null}}");

            Assert.Null(cfg.Camera);
            Assert.Null(cfg.Screen);
            Assert.False(cfg.DeviceAudio.Enabled);
            Assert.False(cfg.DeviceAudio.Record);
        }
    }
}
