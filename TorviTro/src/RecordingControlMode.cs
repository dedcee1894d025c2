/*
 * Lists the three recording-control states: disabled, start and stop.
 */
namespace TorviTro
{
    public enum RecordingControlMode
    {
        Disabled,
        Start,
        Stop,
    }
}
