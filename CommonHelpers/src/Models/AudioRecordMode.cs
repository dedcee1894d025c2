using System;

namespace CommonHelpers.Models
{
    #region Enum
    /// <summary>
    /// Enum for Audio Mode
    /// </summary>
    public enum AudioRecordMode
    {
        /// <summary>
        /// Mono is 0, so a default value selects mono recording.
        /// </summary>
        Mono = 0,
        Multichannel
    }
    #endregion
}
