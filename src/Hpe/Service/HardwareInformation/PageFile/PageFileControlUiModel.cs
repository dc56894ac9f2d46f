/*
 * Offers to turn on the automatically managed Windows page file and then reboot.
 * ShowPageFileSettingDialogAsync reads the page file state from the hardware info module and
 * returns early if it is already automatic. Otherwise it asks the user through a themed dialog. On
 * confirmation it enables the setting, reads the state again and asks the exit service for a
 * reboot. If the change fails, it shows an error dialog instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.HardwareInformation.PageFile
{
    public class PageFileControlUiModel : ScopeHosted
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly IDialogService _dialogService;
        private readonly IExitService _exitService;

        public PageFileControlUiModel(
            IHardwareInfoModule hardwareInfoModule,
            IDialogService dialogService,
            IExitService exitService
        ) : base(null)
        {
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _dialogService = Require.NotNull(dialogService);
            _exitService = Require.NotNull(exitService);
        }

        /// <summary>
        /// The token is passed to each awaited call (the state read, both dialogs and the setting
        /// write), so cancellation can end the flow at any of them.
        /// </summary>
        public virtual async Task ShowPageFileSettingDialogAsync(CancellationToken token = default)
        {
            var state = await _hardwareInfoModule.GetPageFileStateAsync(token);
            if (state.IsAutomaticManagedPageFile)
            {
                _log.Info($"Windows Page File is already enabled. Skipping dialog.");
                return;
            }

            var pageFileDialog = new DialogModel()
            {
                Header = "Windows Page File Settings",
                Body = "Windows Page File (Automatic System Managed) is currently DISABLED.\n\n" +
                       "Enabling it will reevaluate dynamic memory allocation and require a complete PC reboot. " +
                       "Do you want to enable it and restart your PC?",
                PrimaryAction = "Enable",
                SecondaryAction = StringResources.DialogCancelText
            };
            
            var result = await _dialogService.ShowThemedDialogAsync(pageFileDialog, token);

            // Only the Enable button goes on; the secondary action or any other outcome ends the
            // flow with no change and no message.
            if (result == DialogOutcome.Primary)
            {
                var success = await _hardwareInfoModule.SetAutomaticManagedPageFileAsync(true, token);
                // The state read again after a successful write is discarded, and the reboot
                // follows without checking it.
                if (success)
                {
                    // Refresh state after setting the page file.
                    await _hardwareInfoModule.GetPageFileStateAsync(token);
                    
                    // restart PC
                    RestartPc();
                }
                else
                {
                    // Shown when the module returns false; it has a single acknowledgment button,
                    // and its outcome is not inspected.
                    var errorDialog = new DialogModel()
                    {
                        Header = "Page File Settings Error",
                        Body = "Failed to update Windows Page File settings. Ensure you have administrator privileges.",
                        PrimaryAction = StringResources.GenericYesButtonText
                    };
                    
                    await _dialogService.ShowThemedDialogAsync(errorDialog, token);
                }
            }
        }

        /// <summary>
        /// Any exception from the exit service is logged as a warning and swallowed, so the dialog
        /// flow still completes normally when the reboot cannot be started.
        /// </summary>
        private void RestartPc()
        {
            try
            {
                _exitService.ExitApp(IExitService.ExitType.Reboot, Play.Games.Metrics.ServiceExitReason.RestartGameAndServices);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to reboot PC: {ex.Message}");
            }
        }
    }
}
