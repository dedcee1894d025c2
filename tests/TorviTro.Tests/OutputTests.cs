/*
 * Checks how Logger renders entries through the JSON and human formatters, and how errors and the
 * system-information payload are shaped. Each output test goes through Write, which runs the
 * logging calls against an in-memory writer and returns the text. The tests compare it exactly or
 * parse it with JObject. The last two tests call ErrorCodeStrings and SystemInfoService directly,
 * without a Logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonHelpers;
using CommonHelpers.ErrorCode;
using CommonHelpers.Models;
using CommonHelpers.SystemInfoService;
using Newtonsoft.Json.Linq;
using TorviTro;
using Xunit;

namespace TorviTro.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// Builds a fresh Logger per call over a StringWriter, so tests share no output. Trailing
        /// whitespace is trimmed so a closing newline does not affect the comparisons.
        /// </summary>
        private static string Write(IFormatter formatter, Action<Logger> write)
        {
            var output = new StringWriter();
            write(new Logger(output, formatter));
            return output.ToString().TrimEnd();
        }

        /// <summary>
        /// Shared fixture for both device-list tests. The second device sets only Id and Name, so
        /// the JSON test expects is_default false, num_channels 0 and no channel_names key for it.
        /// </summary>
        private static readonly DeviceListLogEntry Devices = new DeviceListLogEntry
        {
            Action = "list-audio-inputs",
            Inputs = new List<IDCCaptureDevice>
            {
                new CaptureDevice { Id = "mic-1", Name = "Desk", IsDefault = true, NumChannels = 2, ChannelNames = new List<string> { "Channel 1", "Channel 2" } },
                new CaptureDevice { Id = "mic-2", Name = "Headset" },
            },
        };

        [Fact]
        public void DeviceListIsOneJsonLineInSnakeCase()
        {
            string line = Write(new JsonFormatter(), logger => logger.LogEntry(Devices));

            // The entry must fit on one line. The exact text below also fixes the key order, with
            // inputs before action.
            Assert.DoesNotContain("\n", line);
            Assert.Equal(
                "{\"inputs\":[" +
                "{\"id\":\"mic-1\",\"name\":\"Desk\",\"is_default\":true,\"num_channels\":2,\"channel_names\":[\"Channel 1\",\"Channel 2\"]}," +
                "{\"id\":\"mic-2\",\"name\":\"Headset\",\"is_default\":false,\"num_channels\":0}]," +
                "\"action\":\"list-audio-inputs\"}",
                line);
        }

        [Fact]
        public void HumanDeviceListMarksTheDefault()
        {
            // A leading "*" marks the default device and a space stands in its place for the
            // others, so the two lines stay aligned.
            Assert.Equal("*mic-1 Desk\n mic-2 Headset", Write(new HumanFormatter(), logger => logger.LogEntry(Devices)));
        }

        [Fact]
        public void RecorderErrorCarriesItsMediaTypeAndExtraInfo()
        {
            var error = new TorviTroException("Recording output C:\\out\\cam.mp4 is missing or invalid", RecorderType.Camera);
            // The extra info already starts with a space, and the expected description is the
            // message with it appended directly.
            error.Data.Add(ExceptionInfo.ExtraInfo, " Camera Failed");

            JObject entry = JObject.Parse(Write(new JsonFormatter(), logger => logger.Exception(error, true)));

            Assert.Equal("error", (string)entry["action"]);
            Assert.Equal("TorviTro.TorviTroException", (string)entry["name"]);
            Assert.Equal("Recording output C:\\out\\cam.mp4 is missing or invalid Camera Failed", (string)entry["description"]);
            // The media type comes from RecorderType.Camera and is lowercased. Its key is
            // camelCase, while the rest of the entry is snake_case.
            Assert.Equal("camera", (string)entry["mediaType"]);
            Assert.True((bool)entry["is_user_error"]);
        }

        [Fact]
        public void DoneCarriesTheStreamOffsets()
        {
            var offsets = new StreamOffsetProperties { camera = 40, microphone = 0, screen = 12.5, systemAudio = 0 };

            // The expected key order differs from the initializer order. Zero offsets are still
            // written, and the null second argument adds no key.
            Assert.Equal(
                "{\"stream_offsets\":{\"system_audio\":0,\"microphone\":0,\"camera\":40,\"screen\":12.5},\"action\":\"done\"}",
                Write(new JsonFormatter(), logger => logger.Action("done", null, offsets)));
        }

        [Fact]
        public void SystemInformationPayloadWithoutWmiOrRegistry()
        {
            // Expects an empty gpuPreference and an empty array for each hardware list under
            // inputs.
            JObject payload = JObject.Parse(new SystemInfoService().GetSystemInfoForLogging());

            Assert.Equal("list-system-information", (string)payload["action"]);
            Assert.Equal("", (string)payload["gpuPreference"]);
            foreach (string list in new[] { "gpuInfoList", "processorInfoList", "physicalMemoryInfoList", "motherboardInfoList", "soundDeviceList" })
            {
                Assert.Empty((JArray)payload["inputs"][list]);
            }
        }

        [Fact]
        public void UserInducedErrors()
        {
            // A known code inside a longer message counts as user-induced.
            Assert.True(ErrorCodeStrings.IsUserInducedError("COMException 0x80070005 Access"));
            Assert.True(ErrorCodeStrings.IsUserInducedError("Transcode failed E_FAIL"));
            Assert.False(ErrorCodeStrings.IsUserInducedError("Transcode failed CodecNotFound"));
            // A bare "E_FAIL" with no other text, an unknown code, null and an empty string all
            // count as not user-induced.
            Assert.False(ErrorCodeStrings.IsUserInducedError("E_FAIL"));
            Assert.False(ErrorCodeStrings.IsUserInducedError(null));
            Assert.False(ErrorCodeStrings.IsUserInducedError(""));
        }
    }
}
