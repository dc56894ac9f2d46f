/*
 * Event data raised when the emulator starts, recording whether the start came from a snapshot.
 */
using System;

namespace Google.Hpe.Service.KiwiEmulator
{
    public class EmulatorStartedArgs : EventArgs
    {
        public EmulatorStartedArgs(bool fromSnapshot)
        {
            FromSnapshot = fromSnapshot;
        }

        public bool FromSnapshot { get; }
    }
}
