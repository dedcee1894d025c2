using CommonHelpers.Models;
using System.Threading.Tasks;

namespace CommonHelpers
{
    /// <summary>
    /// This interface should be implemented by the RecordLoopbackService class.
    /// </summary>
    public interface ILoopbackAudioRecordingInterface : IMediaRecordingInterface
    {
        /// <summary>
        /// Initializes the audio properities based on the audio mode specified
        /// </summary>
        /// <param name="completeFilePath"></param>
        /// <param name="audioRecordMode"></param>
        /// <returns></returns>
        Task<RecorderTaskActionResult> ConfigureSettings
            (string completeFilePath, AudioRecordMode audioRecordMode);
        /// <summary>
        /// Binds the level meter to a device. GetVolume reports 0 until this has succeeded.
        /// </summary>
        bool InitializeVolume();
        VolumeProperties GetVolume();
    }
}
