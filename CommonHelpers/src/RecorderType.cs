/*
 * Defines recorder kinds and the status values a recorder moves through.
 */
using CommonHelpers.Models;
using Windows.Media.Capture;

namespace CommonHelpers
{
    #region Enum  
    /// <summary>
    /// Enum for recorder types
    /// </summary>
    public enum RecorderType
    {
        None = 0,
        SystemAudio = 1,
        Microphone = 2,
        Camera = 3,
        Screen = 4
    }
    #endregion
    public enum CurrentRecordingStatus
    {
        /// <summary>
        /// Recorders set the Init value when a step begins and the Finish value only once it
        /// succeeds, so a failed result reports the Init value.
        /// </summary>
        ConfigureInit,
        ConfigureFinish,
        PrepareToStartInit,
        PrepareToStartFinish,
        StartInit,
        StartFinish,
        StopInit,
        StopFinish,
        Refresh,
        Timeout,
        Failed,
    }
}
