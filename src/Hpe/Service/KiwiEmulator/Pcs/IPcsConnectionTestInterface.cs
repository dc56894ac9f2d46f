using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    /// <summary>
    /// Interface to enable testing of PCS connections.
    /// </summary>
    internal interface IPcsConnectionTestInterface : IPcsConnection
    {
        /// <summary>
        /// Timeout for pending connections.
        /// </summary>
        TimeSpan PendingConnectionTimeout { get; set; }

        /// <summary>
        /// Helper function to make it easier to test the private TryConnectAsync with the protected pending task updated.
        /// This calls the public TryConnectAsync, which calls the private function with pendingConnection as false,
        /// meaning it will open the port and wait, and not handle the pending cases.
        /// Therefore this function is not idempotent and should only be used in testing, and not while using the class.
        /// </summary>
        public Task<bool> TryConnectAsyncProxyAsync(System.Threading.CancellationTokenSource stopOperationCancellationTokenSource);
    }
}
