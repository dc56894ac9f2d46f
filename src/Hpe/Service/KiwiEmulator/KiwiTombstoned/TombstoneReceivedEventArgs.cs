using System;

namespace Google.Hpe.Service.KiwiEmulator.KiwiTombstoned
{
    /// <summary>
    /// Event arguments for when a tombstone event occurs.
    /// </summary>
    public sealed class TombstoneReceivedEventArgs : EventArgs
    {
        public TombstoneReceivedEventArgs(GuestTombstoneEvent tombstone)
        {
            // The value is stored as given; a null event is not rejected here.
            GuestTombstoneEvent = tombstone;
        }

        public GuestTombstoneEvent GuestTombstoneEvent { get; }
    }
}
