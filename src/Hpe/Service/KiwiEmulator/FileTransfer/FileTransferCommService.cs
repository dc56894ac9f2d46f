using Google.Hpe.Scoping;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Hosts the file transfer channel between the service and the guest for one emulator process:
    /// its controller is provided while this unit is active and disposed when it is invalidated.
    /// </summary>
    public sealed class FileTransferCommService : ScopeHosted, IFileTransferCommService
    {
        public FileTransferCommService(
            INamedPipeService namedPipeService,
            ISystemSettingsModule systemSettingsModule,
            IDelayer delayer)
        {
            Require.NotNull(namedPipeService);
            Require.NotNull(systemSettingsModule);
            Require.NotNull(delayer);

            FileTransferCommController = WhenActive()
                .JustProvide<IFileTransferCommController>(
                    new FileTransferCommController(namedPipeService, systemSettingsModule.SessionGuid, delayer))
                .DisposeOnInvalidated();
        }

        public Scoped<IFileTransferCommController> FileTransferCommController { get; }
    }
}
