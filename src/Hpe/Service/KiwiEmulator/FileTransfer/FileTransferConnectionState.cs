using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using System.CodeDom;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// State of the file transfer
    /// </summary>
    public enum FileTransferConnectionState
    {
        /// <summary>
        /// The initial and default state at emulator boot. No file channel has been established.
        /// </summary>
        Disconnected,

        /// <summary>
        /// A file data channel has been successfully established and is ready for data transfers.
        /// </summary>
        Connected,
    }
}
