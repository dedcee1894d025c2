/*
 * Declares a contract that turns any LogEntryBase-derived entry into a string.
 */
namespace TorviTro
{
    public interface IFormatter
    {
        string format<LogEntryT>(LogEntryT entry) where LogEntryT : LogEntryBase;
    }
}
