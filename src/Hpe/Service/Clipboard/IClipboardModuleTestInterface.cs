using System.Threading.Tasks;

namespace Google.Hpe.Service.Clipboard
{
    // For testing.
    internal interface IClipboardModuleTestInterface
    {
        // Returns the latest running update-task to allow tests to wait to finish.
        public Task UpdateAndroidClipboardTask { get; }

        // Returns the latest observed android clipboard contents.
        public string LastAndroidClipboardContents { get; }

        // Injects the PCS connection state.
        KiwiEmulator.KiwiEmulatorState.Types.ConnectionStatus PcsConnectionStatus { get; set; }
    }
}
