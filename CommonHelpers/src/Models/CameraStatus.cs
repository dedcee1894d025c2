/*
 * Holds one camera status message, shared across the whole process.
 */
namespace CommonHelpers.Models
{
    public struct CameraStatus
    {
        public static string Message { get; set; }
    }
}
