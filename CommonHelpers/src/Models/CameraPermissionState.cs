/*
 * Names three outcomes for camera permission: success, not initialized, or not accessible.
 */
using Windows.Media.Capture;
using CommonHelpers.ServiceLocator;
using CommonHelpers.LoggingService;

namespace CommonHelpers.Models
{
    public enum CameraPermissionState
    {
        Success,
        NotInitialized,
        NotAccessible
    }
}
