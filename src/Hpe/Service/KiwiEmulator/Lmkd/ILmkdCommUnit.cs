using System;
using System.Threading;

namespace Google.Hpe.Service.KiwiEmulator.Lmkd
{
    /// <summary>
    /// The interface for Process LMKD communication.
    /// <see cref="LmkdCommUnitFactory"/> for invalidation callback.
    /// </summary>
    public interface ILmkdCommUnit
    {
        /// <summary>
        /// Gets whether the LMKD connections are connected to each other.
        /// </summary>
        public bool Connected { get; }

        /// <summary>
        /// Sets up connections and begins listening to LMKD events.
        /// </summary>
        /// <remarks>
        /// Each connection future is pending until an external component establishes the connection.
        /// The external component can recognize EmulatorVm; it supports our own propriety communication protocol.
        /// </remarks>
        /// <param name="kiwiProcessInvalidationToken">A cancellation token representing the cancellation of the kiwiProcess</param>
        void StartListening(CancellationToken kiwiProcessInvalidationToken);

        /// <summary>
        /// Requests the hook to be set or reset.
        /// </summary>
        void SetLmkdHook(Func<int, bool> hook);
    }
}
