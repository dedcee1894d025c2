/*
 * Exception that puts a caller-given reason, such as a missing mode, after a fixed prefix.
 */
using System;

namespace TorviTro
{
    class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string reason):base($"Supplied configuration message is invalid: {reason}")
        {
        }
    }
}
