/*
 * Log entry types that Logger hands to a formatter. Every entry carries an Action, and subclasses
 * add message, error, device list, capture geometry, chunk file or missing-DLL fields. Each
 * subclass has a ToString used by the human formatter. JsonLowerCaseNamingPolicy supplies the
 * snake-case names the JSON formatter writes, and explicit JsonPropertyName attributes bypass it.
 * RememberLogEntry nests a camera enabled or disabled state.
 */
using CommonHelpers;
using CommonHelpers.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace TorviTro
{
	// represents a base entry on log stream
	public class LogEntryBase
	{
		public string Action { get; set; }
	}

	// simply any text
	public class LogEntry : LogEntryBase
	{
		public string Message { get; set; }
		public string Details { get; set; }
		public StreamOffsetProperties StreamOffsets { get; set; }

		public override string ToString()
		{
			return string.Format("{0} {1} {2} {3}", Action, Message, Details, StreamOffsets );
		}
	}

	// represents a non-fatal error on log stream
	public class ErrorLogEntry : LogEntryBase
	{
		public string Name { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// The attribute overrides the naming policy, so this is written as mediaType rather than
		/// media_type.
		/// </summary>
		[JsonPropertyName("mediaType")]
		public string MediaType { get; set; }

		[JsonPropertyName("deviceType")]
		public string DeviceType { get; set; }
		public bool IsUserError { get; set; }

		public override string ToString()
		{
			return Action + " " + Name + " " + Description + " " + MediaType+ " " + DeviceType;
		}
	}

	public class DeviceListLogEntry : LogEntryBase
	{
		public IList<IDCCaptureDevice> Inputs { get; set; }

		public override string ToString()
		{
			// Prints one device per line and marks the default with a star. For example, a default
			// device with Id 3 and Name Cam prints as *3 Cam.
			return string.Join("\n", Inputs.Select(d => (d.IsDefault ? "*" : " ") + d.Id + " " + d.Name));
		}
	}

	class CaptureInfoLogEntry : LogEntry
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		
		[JsonPropertyName("videoWidth")]
		public int VideoWidth { get; set; }
		
		[JsonPropertyName("videoHeight")]
		public int VideoHeight { get; set; }

		[JsonPropertyName("startOffsets")]
		public IDictionary<string, double> StartOffsets { get; set; }

		public static CaptureInfoLogEntry FromContents(string action, Rect rect, IDictionary<string, double> startOffsets = null)
		{
			// The int casts truncate toward zero, so a rect with X 10.7 and Width 99.9 logs as 10
			// and 99.
			return new CaptureInfoLogEntry()
			{ Action = action, X = (int)rect.X, Y = (int)rect.Y, Width = (int)rect.Width, Height = (int)rect.Height, StartOffsets = startOffsets };
		}

		public override string ToString()
		{
			// Appends the captured size to the base text, for example log msg  ... 640x480.
			return string.Format("{0} {1}x{2}", base.ToString(), Width, Height);
		}
	}

	class ChunkReadyLogEntry : LogEntry
	{
		public uint ChunkId { get; set; }
		public Dictionary<string, string> FilePaths { get; set; }
		public override string ToString()
		{
			// Pairs print as key=value joined by spaces, so a=x and b=y give a=x b=y. Aggregate
			// needs at least one pair to produce a result.
			return string.Format("{0} {1} {2}", base.ToString(), ChunkId, FilePaths.Select(kvp => kvp.Key + "=" + kvp.Value).Aggregate((s, sx) => s + " " + sx));
		}
	}

	class MissingDLLsLogEntry : LogEntry
	{
		public List<String> MissingDllList { get; set; }
		public override String ToString()
		{
			// A null list prints as an empty string, and a filled one prints as names joined by
			// spaces.
			return MissingDllList == null ? string.Empty : String.Join(" ", MissingDllList);
		}
	}

	class RememberCamera
	{
		public enum CameraState
		{
			Enabled,
			Disabled,
		}
		public CameraState State { get; set; }
	}

	public class JsonLowerCaseNamingPolicy : JsonNamingPolicy
	{
		public override string ConvertName(string name)
		{
			// Puts an underscore before each capital, drops a leading one and lowercases the
			// result. For example, VideoWidth becomes _Video_Width and then video_width, and X
			// becomes x.
			return System.Text.RegularExpressions.Regex.Replace(name, "[A-Z]", "_$0").TrimStart('_').ToLower();
		}
	}

	class RememberLogEntry : LogEntryBase
	{
		public RememberCamera Camera { get; set; }
	}
}
