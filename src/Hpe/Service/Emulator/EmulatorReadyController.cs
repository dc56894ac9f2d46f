using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Requests that may be sent while the emulator is ready. Hosted in the emulator ready scope, so the surface and
    /// Android user request controllers it hands out are invalidated when the emulator stops being ready; every
    /// request goes to the KiwiEmulator module's request controller.
    /// </summary>
    public sealed class EmulatorReadyController : Scope, IEmulatorReadyController, IEmulatorSurfaceRequestsController,
        IEmulatorAndroidUserRequestsController
    {
        private readonly IKiwiEmulatorRequestController _requestController;
        private readonly Scoped<IEmulatorSurfaceRequestsController> _surfaceRequestsController;
        private readonly Scoped<IEmulatorAndroidUserRequestsController> _androidUserRequestsController;

        private EmulatorReadyController(IKiwiEmulatorModule kiwiEmulatorModule)
        {
            _requestController = Require.NotNull(kiwiEmulatorModule).RequestController;
            _surfaceRequestsController = WhenActive().JustProvide<IEmulatorSurfaceRequestsController>(this);
            _androidUserRequestsController = WhenActive().JustProvide<IEmulatorAndroidUserRequestsController>(this);
        }

        public Scoped<IEmulatorSurfaceRequestsController> GetSurfaceRequestsController() => _surfaceRequestsController;

        public Scoped<IEmulatorAndroidUserRequestsController> GetAndroidUserRequestsController() =>
            _androidUserRequestsController;

        public Task<bool> ClearAndroidUserAsync(ClearAndroidUserRequest request) =>
            _requestController.ClearAndroidUserAsync(request);

        public Task<bool> SendSecurityChallengeToKiwiVmAsync(SecurityChallenge challenge) =>
            _requestController.SendSecurityChallengeToKiwiVmAsync(challenge);

        public Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge) =>
            _requestController.SendSecurityChallengeToAndroidAsync(challenge);

        public Task<bool> SetGuestVsyncAsync(SetGuestVsyncRequest request) =>
            _requestController.SetGuestVsyncAsync(request);

        public Task<bool> SendFilePickerResponseAsync(FilePickerResponse response) =>
            _requestController.SendFilePickerResponseAsync(response);

        public Task<bool> ProcessPurchaseCompletionAsync(ProcessPurchaseCompletionRequest request) =>
            _requestController.ProcessPurchaseCompletionAsync(request);

        public Task<bool> ShowWindowAsync(ShowWindowRequest request) => _requestController.ShowWindowAsync(request);

        public Task<bool> HideWindowAsync(HideWindowRequest request) => _requestController.HideWindowAsync(request);

        public Task<bool> SetAndroidDisplayAsync(SetAndroidDisplayRequest request) =>
            _requestController.SetAndroidDisplayAsync(request);

        public Task<bool> SetAudioStateRequestAsync(SetAudioStateRequest request) =>
            _requestController.SetAudioStateRequestAsync(request);

        public async Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await _requestController.SetMouseInputModeAsync(request);
        }

        public Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request) =>
            _requestController.ShowOverlaySubpageAsync(request);

        public Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request) =>
            _requestController.UpdateSidebarStateAsync(request);

        public Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request) =>
            _requestController.EnableSharpeningFilterAsync(request);

        public Task<bool> CreateAndroidUserAsync(CreateAndroidUserRequest request) =>
            _requestController.CreateAndroidUserAsync(request);

        public Task<bool> RemoveAndroidUserAsync(RemoveAndroidUserRequest request) =>
            _requestController.RemoveAndroidUserAsync(request);

        public Task<bool> AddAccountAsync(AddAccountRequest request) => _requestController.AddAccountAsync(request);

        public Task<bool> RemoveAccountAsync(RemoveAccountRequest request) =>
            _requestController.RemoveAccountAsync(request);

        public async Task<bool> LaunchAsync(LaunchGamePcsRequest request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await _requestController.LaunchAsync(request);
        }

        public Task<bool> ExitCurrentAppAsync(ExitGameRequest request) => _requestController.ExitGameAsync(request);

        public async Task<bool> InstallAsync(InstallGameRequest request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await _requestController.InstallAsync(request);
        }

        public Task<bool> CancelInstallAsync(CancelInstallRequest request) =>
            _requestController.CancelInstallAsync(request);

        public Task<bool> UninstallAsync(UninstallGameRequest request) => _requestController.UninstallAsync(request);

        public Task<bool> ResetAdIdAsync(ResetAdIdRequest request) => _requestController.ResetAdIdAsync(request);

        public Task<bool> ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request) =>
            _requestController.ResetPurchaseAuthSettingsAsync(request);

        public Task<bool> PerformGameNotificationActionAsync(AndroidNotificationAction action) =>
            _requestController.PerformGameNotificationActionAsync(action);

        public Task<bool> SendPlayProtectScanRequestAsync() => _requestController.SendPlayProtectScanRequestAsync();

        /// <summary>Creates the ready controller of one emulator ready scope.</summary>
        public class Factory
        {
            public EmulatorReadyController Create(IKiwiEmulatorModule kiwiEmulatorModule) =>
                new(kiwiEmulatorModule);
        }
    }
}
