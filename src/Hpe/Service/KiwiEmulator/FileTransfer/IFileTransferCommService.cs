using Google.Hpe.Scoping;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Defines the File Transfer communication layer between the game PC server and the TVM.
    /// </summary>
    public interface IFileTransferCommService : IScopeHosted
    {
        /// <summary>
        /// Gets the FileTransferCommController in the relevant scope.
        /// </summary>
        Scoped<IFileTransferCommController> FileTransferCommController { get; }
    }
}
