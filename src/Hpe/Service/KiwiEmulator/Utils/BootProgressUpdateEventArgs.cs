/*
 * Event data carrying the progress value of a recognized boot-progress log line.
 */
using System;

namespace Google.Hpe.Service.KiwiEmulator.Utils
{
    public class BootProgressUpdateEventArgs : EventArgs
    {
        public BootProgressUpdateEventArgs(int bootProgress)
        {
            BootProgress = bootProgress;
        }

        public int BootProgress { get; }
    }
}
