/*
 * Builds a recording Configuration from a dictionary of top-level JSON properties. Each optional
 * section is parsed only when its key is present and not JSON null. The required mode then decides
 * which of the parsed sections are kept.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TorviTro
{
  public class Configuration
  {
    public AudioConfiguration DeviceAudio { get; private set; }
    public AudioConfiguration SystemAudio { get; private set; }
    public CameraConfiguration Camera { get; private set; }
    public VideoConfiguration Screen { get; private set; }
    public RecordMode RecordMode { get; private set; }
    public float? ChunkLength { get; private set; }
    public VolumeConfiguration VolumeConfig { get; set; }

    public static Configuration FromJson(IDictionary<string, JsonElement> properties)
    {
      Configuration cfg = new Configuration();

      bool hasProp(string propName)
      {
        return properties.ContainsKey(propName) && properties[propName].ValueKind != JsonValueKind.Null;
      }

      if (hasProp("microphone_audio"))
      {
        cfg.DeviceAudio = AudioConfiguration.FromJson(properties["microphone_audio"]);
      }

      if (hasProp("system_audio"))
      {
        cfg.SystemAudio = AudioConfiguration.FromJson(properties["system_audio"]);
      }

      if (hasProp("camera"))
      {
        cfg.Camera = CameraConfiguration.FromJson(properties["camera"]);
      }

      if (hasProp("video"))
      {
        cfg.Screen = VideoConfiguration.FromJson(properties["video"]);
      }

      if (hasProp("chunk_length"))
      {
        // GetSingle throws when chunk_length is not a JSON number, for example the string "5".
        cfg.ChunkLength = properties["chunk_length"].GetSingle();
      }

      if (hasProp("volume_configuration"))
      {
        cfg.VolumeConfig = VolumeConfiguration.FromJson(properties["volume_configuration"]);
      }

      // Checked after the sections, so a section parse error surfaces before a missing mode.
      if (!hasProp("mode"))
      {
        throw new InvalidConfigurationException("'mode' field is missing");
      }

      // Matching ignores case, so "Audio" works. A non-string mode makes GetString throw. Any
      // other string leaves RecordMode at its default and keeps every parsed section.
      switch (properties["mode"].GetString().ToLower())
      {
        case "screen":
          cfg.RecordMode = RecordMode.Screen;
          break;
        case "camera":
          cfg.RecordMode = RecordMode.Video;
          cfg.Screen = null;
          break;
        case "video":
          cfg.RecordMode = RecordMode.Video;
          cfg.Screen = null;
          break;
        case "audio":
          cfg.RecordMode = RecordMode.Audio;
          cfg.Screen = null;
          cfg.Camera = null;
          break;
      }

      return cfg;
    }
  }
}
