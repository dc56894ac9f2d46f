using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.Vm
{
    /// <summary>
    /// Handles receiving new KiwiVm connections and handling their packets, and dispatching valid packets to other components.
    /// </summary>
    public interface IKiwiVmCommController
    {
        /// <summary>
        /// Attempts to connect with incoming KiwiVm connections and establishes packet parsers.
        /// </summary>
        /// <returns>true if started listening, false if already listening.</returns>
        public bool StartListening();

        /// <summary>
        /// Sends an IPC request to Kiwi and receives its response.
        /// </summary>
        public Task<bool> RequestAsync<TRequest, TResponse>(Play.Games.Service.Ipc.IpcMethod<TRequest, TResponse> ipcMethod, TRequest request);
    }
}
