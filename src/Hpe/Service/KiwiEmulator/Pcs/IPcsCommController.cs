using System;
using System.Threading.Tasks;
using Google.Play.Games.Service.Ipc;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    /// <summary>
    /// Handles receiving new PCS connections and handling their packets, and dispatching valid packets to other components.
    /// This class can't be constructed by itself as the component uses singleton pattern for different communicating endpoints.
    /// Instead, <see cref="PcsCommUnitFactory"/> will create the proper communication endpoint for us.
    /// </summary>
    public interface IPcsCommController : IDisposable
    {
        /// <summary>
        /// Attempts to connect with incoming Pcs connections and establishes packet parsers.
        /// Idempotent.
        /// </summary>
        /// <returns>true if started listening, false if already listening.</returns>
        public bool StartListening();

        /// <summary>
        /// Sends an IPC request to Kiwi and receives its response.
        /// </summary>
        public Task<bool> RequestAsync<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod, TRequest request);
    }
}
