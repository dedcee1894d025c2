using CommonHelpers.Models;
using NAudio.Wave;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.Foundation;
using Windows.Media.Capture;

namespace CommonHelpers
{
    /// <summary>
    /// This interface should be implemented by the RecorderCameraService class.
    /// </summary>
    public interface ICameraRecordingInterface : IMediaRecordingInterface
    {

        /// <summary>
        /// This method should display the webcam on the screen.
        /// </summary>
        /// <param name="canvas"> Canvas reference where the media preview should be bounded to.</param>
        Task StartPreview(D3DImage canvas, string deviceId);

        /// <summary>
        /// This method should set things like media path, 
        /// quality of the media and such which might be needed for the recording.
        /// </summary>
        /// <param name="completeFilePath"> path to store the video</param>
        /// <param name="deviceId"> device id for the video device</param>
        /// <param name="quality"> quality of the rocording</param>
        /// <returns></returns>
        Task<RecorderTaskActionResult> ConfigureSettings(
            string completeFilePath,
            string deviceId,
            uint quality = 0);

        /// <summary>
        /// Get the media capture object
        /// </summary>
        /// <returns>returns the media capture object.</returns>
        MediaCapture GetMediaCaptureObject();

        /// <summary>
        /// This method should stop the webcam preview.
        /// </summary>
        /// <returns>Task</returns>
        Task StopPreview();

        /// <summary>
        /// This method should remove and add the web came again with a new device id.
        /// </summary>
        /// <param name="deviceId"> device id for the new device.</param>
        /// <returns></returns>
        Task<RecorderTaskActionResult> Refresh(string deviceId);

        /// <summary>
        /// Call restart the app to surface a prompting to enable camera permission
        /// </summary>
        void ResetCameraAccessibiltyPermission();

        /// <summary>
        /// Reports whether the camera can be opened now. It is separate from the reset call, which
        /// prompts for permission.
        /// </summary>
        Task<bool> IsCameraAccessible();
    }
}
