using System.Linq.Expressions;
using System.Text.Json;

namespace TorviTro
{
  public class ConfigurationParseUtil
  {
    /// <summary>
    /// Returns null for a missing key or a JSON null; any other value kind becomes its text form,
    /// so numbers and booleans also arrive as strings.
    /// </summary>
    public static string GetStringProperty(JsonElement root, string name)
    {
      if(!root.TryGetProperty(name, out JsonElement prop) || prop.ValueKind == JsonValueKind.Null)
      {
        return null;
      }

      return prop.ToString();
    }

    //Create a functor that we can pass around to Audio and Camera configuration
    //that looks for specific keys inside the root
    public static System.Func<string, string> PropGetter(JsonElement root)
    {
      return name => GetStringProperty(root, name);
    }
  }
}
