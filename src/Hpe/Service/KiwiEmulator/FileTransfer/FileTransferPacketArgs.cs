using System;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Carries a file transfer packet received from the guest; the packet is never null.
    /// </summary>
    public sealed class FileTransferPacketArgs : EventArgs
    {
        public FileTransferPacketArgs(FileTransferPacket packet)
        {
            Packet = Require.NotNull(packet);
        }

        public FileTransferPacket Packet { get; }
    }
}
