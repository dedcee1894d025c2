using CommonHelpers.Models;
using System.Threading.Tasks;

namespace CommonHelpers
{
    /// <summary>
    /// This is the interface thay should be implemented by 
    /// the RecorderMicrophoneService class.
    /// </summary>
    public interface IMicrophoneRecordingInterface : IMediaRecordingInterface
    {
        /// <summary>
        /// Call this method before calling the Start method. It
        /// assigns necessary setting objects to be used for recording.
        /// </summary>
        /// <param name="completeFilePath"> Path to file in which the recording should be stored.</param>
        /// <param name="deviceId"> device id for the audio output hardware.</param>
        /// <param name="audioRecordMode"> whether it is mono channel or multi channel.</param>
        /// <returns></returns>
        Task<RecorderTaskActionResult> ConfigureSettings(
            string completeFilePath,
            string deviceId,
            AudioRecordMode audioRecordMode);

        /// <summary>
        /// Swaps the recording device for the one given by deviceId, as the camera interface does.
        /// </summary>
        Task<RecorderTaskActionResult> Refresh(string deviceId);
        VolumeProperties GetVolume();
        bool InitializeVolume();
    }
}
