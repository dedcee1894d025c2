/*
 * Adds a synchronous configuration step for capturing a monitor region to a file to the common
 * recorder contract.
 */
using Windows.Foundation;

namespace CommonHelpers
{
    public interface IScreenRecordingService : IMediaRecordingInterface
    {
        RecorderTaskActionResult Configure(Qualanix.Common.Helpers.MonitorInfo monitor,
            Windows.Foundation.Rect bounds,
            string fileName,
            uint height,
            bool hwAccelaration,
            long startTime);
    }
}
