/*
 * Exception naming an attempted action that needs an active configuration when none exists.
 */
using System;

namespace TorviTro
{
  class RecorderNotConfiguredException : Exception
  {
    public RecorderNotConfiguredException(string action) : base($"Attempted action '{action}', but there is no active configuration")
    {
    }
  }
}
