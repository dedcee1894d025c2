/*
 * Lists the two log output formats, JSON and human-readable text.
 */
namespace TorviTro
{
    public enum LogFormat
    {
        Json,
        Human,
    }
}
