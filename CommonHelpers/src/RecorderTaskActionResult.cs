/*
 * Holds a recorder step's success flag, reached status, exception and recorder type.
 */
using System;

namespace CommonHelpers
{
    public struct RecorderTaskActionResult
    {
        public bool result;
        public CurrentRecordingStatus status;
        public Exception ex;
        public RecorderType recorderType;
    }
}
