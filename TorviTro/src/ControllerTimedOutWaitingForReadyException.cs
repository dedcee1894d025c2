/*
 * Exception with a fixed message reporting a timeout waiting for controller readiness.
 */
using System;

namespace TorviTro
{
  class ControllerTimedOutWaitingForReadyException : Exception
  {
    public ControllerTimedOutWaitingForReadyException() : base("Timed out waiting for controller to be ready")
    {
    }
  }
}
