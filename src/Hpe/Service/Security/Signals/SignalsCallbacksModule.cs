/*
 * Registers a callback with the security interop that turns a one-byte update verdict into an
 * action for the user: nothing, an optional update dialog, or a forced shutdown followed by a
 * dialog and the about box. RegisterCallbacks must run before any verdict can arrive. The callback
 * returns true when the byte is recognised and false for a wrong size or an unknown value, and it
 * ignores its output buffer.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Client;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.UI;
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Service.Resources;

namespace Google.Hpe.Service.Security.Signals
{
    public class SignalsCallbacksModule : ISignalsCallbacksModule
    {
        public SignalsCallbacksModule(
            IClientModule clientModule,
            IEmulatorModule emulatorModule,
            IDialogService dialogService,
            IAboutBoxShower aboutBoxShower,
            ISecurityInterop securityInterop)
        {
            _clientModule = Require.NotNull(clientModule);
            _emulatorModule = Require.NotNull(emulatorModule);
            _dialogService = Require.NotNull(dialogService);
            _aboutBoxShower = Require.NotNull(aboutBoxShower);
            _securityInterop = Require.NotNull(securityInterop);
        }

        public void RegisterCallbacks(IntPtr context)
        {
            // The field keeps the delegate reachable for as long as this module lives, whereas a
            // delegate made only for this call could be collected once RegisterCallbacks returns.
            _displayUpdateDialog = DisplayUpdateDialog;
            _securityInterop.RegisterServiceCallback(context, _displayUpdateDialog);
        }

        private bool DisplayUpdateDialog(byte[] input, int inputSize, byte[] unusedOutput, int unusedOutputSize)
        {
            return DisplayUpdateDialogInternal(input, inputSize, out _);
        }
        
        /// <summary>
        /// Tests call this directly: the out task completes when the dialog or force-update flow
        /// started here finishes, and it is already complete for the other outcomes.
        /// </summary>
        internal bool DisplayUpdateDialogInternal(byte[] input, int inputSize, out Task taskForAwaitingInTests)
        {
            taskForAwaitingInTests = Task.CompletedTask;

            // Both the declared size and the array length must be exactly one, so a two-byte
            // buffer or a size of zero is rejected.
            if (inputSize != 1 || input.Length != 1)
            {
                return false;
            }

            switch (input[0])
            {
                case 0: // SoftVersionUpdateResult::UPDATE_NOT_NEEDED
                    return true;
                case 1: // SoftVersionUpdateResult::UPDATE_AVAIABLE
                    // The dialog is started but not awaited, so the callback returns true at once.
                    taskForAwaitingInTests = _dialogService.ShowThemedDialogAsync(
                        new DialogModel()
                        {
                            Header = StringResources.VersionUpdateTitle, 
                            Body = StringResources.SoftVersionUpdateDialogText_v2025, 
                            PrimaryAction = StringResources.GenericYesButtonText
                        },
                        CancellationToken.None);
                    return true;
                case 2: // SoftVersionUpdateResult::FORCE_UPDATE_REQUIRED
                    taskForAwaitingInTests = HandleForceUpdateRequestedAsync();
                    return true;
                default: // Unexpected error
                    return false;
            }
        }

        /// <summary>
        /// Runs synchronously up to the await, so the client stop and the emulator shutdown are
        /// both started, not awaited, before the callback returns; the about box appears only after
        /// the dialog completes.
        /// </summary>
        private async Task HandleForceUpdateRequestedAsync()
        {
            _clientModule.StopClientAsync();
            _emulatorModule.ShutDownPermanentlyAsync(
                SingletonReason<ForceUpdateRequestedReason>.Instance);
            
            await _dialogService.ShowThemedDialogAsync(
                new DialogModel()
                {
                    Header = StringResources.VersionUpdateTitle, 
                    Body = StringResources.HardVersionUpdateDialogText_v2025,
                    PrimaryAction = StringResources.GenericYesButtonText
                },
                CancellationToken.None);

            _aboutBoxShower.ShowAboutBox();
        }

        private readonly IClientModule _clientModule;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IDialogService _dialogService;
        private readonly IAboutBoxShower _aboutBoxShower;
        private readonly ISecurityInterop _securityInterop;

        private SignalsCallback _displayUpdateDialog;
    }
}
