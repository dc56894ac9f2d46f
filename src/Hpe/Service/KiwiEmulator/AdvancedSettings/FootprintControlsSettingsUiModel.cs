using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.KiwiEmulator.AdvancedSettings
{
    /// <summary>
    /// The tray icon's footprint controls: whether this host can use them, and a dialog that shows the VM
    /// shape in force, the vCPU count and guest memory it gives here, and the shapes the host can run.
    /// </summary>
    public class FootprintControlsSettingsUiModel : ScopeHosted
    {
        private readonly IFootprintControlsSettings _footprintControlsSettings;
        private readonly ISystemSettingsModule _systemSettingsModule;
        private readonly IDialogService _dialogService;

        public FootprintControlsSettingsUiModel(
            IFootprintControlsSettings footprintControlsSettings,
            ISystemSettingsModule systemSettingsModule,
            IDialogService dialogService) : base(null)
        {
            _footprintControlsSettings = Require.NotNull(footprintControlsSettings);
            _systemSettingsModule = Require.NotNull(systemSettingsModule);
            _dialogService = Require.NotNull(dialogService);
        }

        /// <summary>
        /// Whether the host is large enough for footprint control; false while the host's hardware is not
        /// known yet, so building a menu never waits for it.
        /// </summary>
        public bool IsFootprintControlSupported()
        {
            var hardwareProvider = _systemSettingsModule.HardwareProvider;
            if (!hardwareProvider.IsActive)
            {
                return false;
            }

            // Runs at once, as the provider is active; a provider invalidated meanwhile counts as unknown.
            var supported = WhenActive(hardwareProvider)
                .BlockingReturn(_footprintControlsSettings.IsFootprintControlSupported);
            return supported.IsCompletedSuccessfully && supported.Result;
        }

        /// <summary>
        /// Shows the footprint of the emulator's VM under <paramref name="experimentFlagSnapshot"/>.
        /// </summary>
        public async Task ShowFootprintControlDialogAsync(
            IEmulatorController emulatorController,
            ExperimentFlagSnapshot experimentFlagSnapshot,
            CancellationToken ct)
        {
            var body = await WhenActive(_systemSettingsModule.HardwareProvider).AsyncReturn(
                (hardwareProvider, _) =>
                {
                    var shape = _footprintControlsSettings.GetEffectiveShape(experimentFlagSnapshot);
                    var config = _footprintControlsSettings.GetVmShapeConfig(hardwareProvider, experimentFlagSnapshot);
                    var supported = new[] { VmShape.Efficiency, VmShape.Balanced, VmShape.Performance }
                        .Where(s => _footprintControlsSettings.IsShapeSupported(s, hardwareProvider));
                    return Task.FromResult(
                        $"VM shape: {(shape == VmShape.Unknown ? "none (flag limits)" : shape.ToString())}\n" +
                        $"vCPUs: {config.Vcpu}\nGuest memory: {config.MemoryMb} MB\n" +
                        $"Shapes this PC can run: {string.Join(", ", supported)}");
                }).WaitAsync(ct);

            await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = StringResources.TrayIconFootprintControls,
                    Body = body,
                    PrimaryAction = StringResources.GenericYesButtonText
                }, ct);
        }
    }
}
