using System.Text.Json;
using Qualanix.Common.Helpers;

namespace TorviTro
{
  public class CameraConfiguration
  {
    public bool Enabled => DeviceId != null; //A null device id means don't record for this section
    public string DeviceId { get; private set; }

    /// <summary>
    /// May be set with no device id; the recorder adds the camera based only on this value.
    /// </summary>
    public string OutputFile { get; set; }

    //This property is for editing only.
    //Because we have to toggle show/hide camera
    //instead of the previous "automatic" option
    public bool? EditorModeScreenRecording { get; set; }

    public uint CameraPreviewSizePercentage { get; set; }

    public static CameraConfiguration FromJson(JsonElement cameraElement)
    {
      System.Func<string, string> getProp = ConfigurationParseUtil.PropGetter(cameraElement);

      return new CameraConfiguration()
      {
        OutputFile = getProp("output_file"),
        DeviceId = getProp("device_id"),
        EditorModeScreenRecording = Adapters.ToBool(getProp("hide_camera_bubble_during_recording")),
        CameraPreviewSizePercentage = getProp("camera_preview_size_percentage") == null ? 0 : Adapters.ToUInt32(getProp("camera_preview_size_percentage"))
      };
    }
  }
}
