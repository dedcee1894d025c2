using System;
using System.Threading.Tasks;
using CommonHelpers.Models;
using Windows.Foundation;

namespace CommonHelpers
{
    /// <summary>
    /// This is the common interface for all the recorder service classes like
    /// RecorderCameraService, RecorderSystemAudioService, etc.
    /// Services should implement this interface to return the type of the recorder for the
    /// UI use the type to differentiate between recorders.
    /// </summary>
    public interface IMediaRecordingInterface
    {
        /// <summary>
        /// This method should help in preparing the resources for recording, like calling StartRecording() 
        /// for the audio for starting the recording by started VideoRecorder.
        /// </summary>
        /// <returns>Task</returns>
        Task<RecorderTaskActionResult> PrepareToStart();

        /// <summary>
        /// This method sould start the recording.
        /// </summary>
        /// <returns>Task</returns>
        Task<RecorderTaskActionResult> Start();

        /// <summary>
        /// This method should stop the recording.
        /// </summary>
        /// <returns>Task</returns>
        Task<RecorderTaskActionResult> Stop();

        /// <summary>
        /// This getter method should return the path of the file where the media is recorded. This will 
        /// be used by the UI to open the file for quick review once the recording is completed.
        /// </summary>
        /// <returns>String representing the file path.</returns>
        string GetFilePath();

        /// <summary>
        /// This eventhandler gets called when there is an error with the recording is some form, so that 
        /// the UI should stop the recording and proceed to end by enabling all the disabled UI elements.
        /// </summary>
        event TypedEventHandler<object, RecordEventArgs> RecordFailed;

        /// <summary>
        /// This method should return the type of the recorder to the caller.
        /// </summary>
        /// <returns> Enum representation of RecorderType</returns>
        RecorderType GetRecorderType();

        /// <summary>
        /// This method returns the current recording state of the media
        /// </summary>
        /// <returns></returns>
        CurrentRecordingStatus GetCurrentRecorderState();
        /// <summary>
        /// Checks that the output file exists after recording. Implementations may stop an active
        /// recording first.
        /// </summary>
        Task<OutputValidationResult> VerifyRecording();

        /// <summary>
        /// This method returns the time offset of the recorded stream.
        /// </summary>
        /// <returns></returns>
        TimeSpan GetStreamOffset();

    }
}
