using System;

namespace Qualanix.Common.Helpers
{
    /// <summary>
    /// Raised by the Encoder when encoding fails after it has started.
    /// </summary>
    public sealed class EncoderEventArgs : EventArgs
    {
        public EncoderEventArgs(EncoderEventStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public EncoderEventStatus Status { get; }

        public string Message { get; }
    }
}
