/*
 * Parses the video section from JSON: output_file, screen_id, and optional max_width, max_height
 * and hardware_acceleration, with missing limits left null. Record is true only when output_file
 * is present.
 */
using System.Text.Json;
using Qualanix.Common.Helpers;

namespace TorviTro
{
  public class VideoConfiguration
  {
    public bool Record => OutputFile != null;
    public string OutputFile { get; private set; }
    public uint? MaxWidth { get; private set; }
    public uint? MaxHeight { get; private set; }
    public string Monitor { get; private set; }

    /// <summary>
    /// Framerate and Bitrate are fixed defaults that FromJson never reads from JSON.
    /// </summary>
    public uint Framerate = 30;
    public uint Bitrate = 8000;
    public bool? HardwareAcceleration { get; set; }

    public static VideoConfiguration FromJson(JsonElement videoElement)
    {
      var getProp = ConfigurationParseUtil.PropGetter(videoElement);
      return new VideoConfiguration
      {
        OutputFile = getProp("output_file"),
        MaxWidth = getProp("max_width") == null ? null : Adapters.ToUInt32(getProp("max_width")),
        MaxHeight = getProp("max_height") == null ? null : Adapters.ToUInt32(getProp("max_height")),
        Monitor = getProp("screen_id"),
        HardwareAcceleration = Adapters.ToBool(getProp("hardware_acceleration"))
      };
    }
  }
}
