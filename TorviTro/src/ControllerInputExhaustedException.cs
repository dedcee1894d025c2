/*
 * Exception with a fixed message saying the controller has no more input.
 */
using System;

namespace TorviTro
{
    class ControllerInputExhaustedException : Exception
    {
        public ControllerInputExhaustedException():base("Controller ran out of input to process")
        {
        }
    }
}
