using System;

namespace Google.Hpe.Service.KiwiEmulator.KiwiTombstoned
{
    /// <summary>
    /// Control interface for Kiwi tombstone communication.
    /// </summary>
    public interface IKiwiTombstonedCommController
    {
        /// <summary>
        /// Event indicating that Kiwi has received a new tombstone.
        /// </summary>
        event EventHandler<TombstoneReceivedEventArgs>? TombstoneReceived;
    }
}
