using System;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    /// <summary>
    /// Thrown when the emulator can't do what was asked of a guest display, or the display asked about isn't the
    /// host's.
    /// </summary>
    public class EmulatorException : Exception
    {
        public EmulatorException(string message)
            : base(message)
        {
        }
    }
}
