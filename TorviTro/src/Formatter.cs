/*
 * Two IFormatter implementations turn a log entry into a single string. JsonFormatter writes JSON
 * with snake-case lower names and lowercase enum strings, and leaves out null properties.
 * HumanFormatter returns the entry's own ToString.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace TorviTro
{
	// serializes entries to string
	public class JsonFormatter : IFormatter
	{
		JsonSerializerOptions options;

		public JsonFormatter(bool prettyPrint = false) {
			// The naming policy turns StreamOffsets into stream_offsets. The true argument lets
			// the enum converter also accept integer values.
			options =
				new JsonSerializerOptions
				{
					WriteIndented = prettyPrint,
					PropertyNamingPolicy = new JsonLowerCaseNamingPolicy(),
					Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
					IgnoreNullValues = true,
					Converters = { new JsonStringEnumConverter(new JsonLowerCaseNamingPolicy(), true) }
				};
		}

		public string format<LogEntryT>(LogEntryT entry) where LogEntryT : LogEntryBase
		{
			// Properties come from LogEntryT as inferred at the call, so an entry passed as plain
			// LogEntryBase writes only Action.
			return JsonSerializer.Serialize(entry, options);
		}
	}

	// serializes entries to string
	public class HumanFormatter : IFormatter
	{
		public string format<LogEntryT>(LogEntryT entry) where LogEntryT : LogEntryBase
		{
			return entry.ToString();
		}
	}
}
