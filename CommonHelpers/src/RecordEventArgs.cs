/*
 * Holds a value-type recording update made of a status, an optional message and exception, and the
 * recorder type.
 */
using System;

namespace CommonHelpers
{
    public struct RecordEventArgs
    {
        public CurrentRecordingStatus Status
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public Exception Exception
        {
            get;
            set;
        }

        public RecorderType recorderType;

    }
}
