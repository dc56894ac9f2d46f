using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Handles listening for new file transfer connections and handling their requests.
    /// </summary>
    public interface IFileTransferCommController : System.IDisposable
    {
        /// <summary>
        /// Event fired when a packet is successfully received from a connection.
        /// </summary>
        event System.EventHandler<FileTransferPacket> PacketReceived;

        /// <summary>
        /// Attempts to connect and establishes packet parser.
        /// </summary>
        public Task ConnectAndStartReceivingAsync(CancellationToken token);

        /// <summary>
        /// Sends a packet to the server.
        /// </summary>
        public Task SendPacketAsync(FileTransferPacket packet, CancellationToken token);
    }
}
