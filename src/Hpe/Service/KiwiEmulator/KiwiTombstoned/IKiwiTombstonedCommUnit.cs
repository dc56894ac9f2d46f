using System;

namespace Google.Hpe.Service.KiwiEmulator.KiwiTombstoned
{
    /// <summary>
    /// Abstraction for communicating with Kiwi tombstone.
    /// </summary>
    public interface IKiwiTombstonedCommUnit
    {
        /// <summary>
        /// Indicates that a tombstone was reported.
        /// </summary>
        public event EventHandler<TombstoneReceivedEventArgs>? TombstoneReceived;
    }
}
