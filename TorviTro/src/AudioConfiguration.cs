/*
 * Parses one audio section from JSON. A missing device_id or output_file stays null, which makes
 * Enabled or Record false. recording_type selects Mono only for the exact string mono; any other
 * value, or none, gives Multichannel.
 */
using System.Text.Json;
using CommonHelpers.Models;

namespace TorviTro
{
  public class AudioConfiguration
  {
        //device id associated with audio
    public bool Enabled => DeviceId != null;

    public bool Record => OutputFile != null;
    public string OutputFile { get; private set; }
    public string DeviceId { get; private set; }

        public AudioRecordMode AudioRecordType { get; set; }

    public static AudioConfiguration FromJson(JsonElement audioElement)
    {
      System.Func<string, string> getProp = ConfigurationParseUtil.PropGetter(audioElement);

      return new AudioConfiguration()
      {
        DeviceId = getProp("device_id"),
        OutputFile = getProp("output_file"),
        AudioRecordType = getProp("recording_type") == "mono" ? AudioRecordMode.Mono : AudioRecordMode.Multichannel,
      };
    }
  }
}
