/*
 * Defines recorder and encoder event states; the encoder list matches the recorder list except
 * that it has no Timeout.
 */
namespace CommonHelpers
{
    public enum RecorderEventStatus
    {
        Completed = 0,
        Failed,
        Cancelled,
        Started,
        Paused,
        Resumed,
        Timeout
    }
}

namespace Qualanix.Common.Helpers
{
    public enum EncoderEventStatus
    {
        Completed = 0,
        Failed,
        Cancelled,
        Started,
        Paused,
        Resumed
    }
}
