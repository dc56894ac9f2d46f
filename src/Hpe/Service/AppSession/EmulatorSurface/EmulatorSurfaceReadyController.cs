/*
 * Binds one emulator display surface to its guest display id, host window handle and audio card
 * index, all fixed at construction. Most methods take a caller's request, overwrite the relevant
 * ids on that same object, and forward it to the surface requests controller, returning its
 * success flag. Volume calls go to the audio controller instead. UpdateLaunchGameRequest only
 * fills in a launch request, adding display density read from the observed surface state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    /// <summary>
    /// Interacts with just the Emulator
    /// </summary>
    internal sealed class EmulatorSurfaceReadyController : IEmulatorSurfaceReadyController
    {
        private readonly IAudioControlController _audioController;
        private readonly IStateObservable<EmulatorSurfaceState> _stateObservable;
        private readonly IEmulatorSurfaceRequestsController _surfaceRequestsController;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        public EmulatorSurfaceReadyController(
            int displayId,
            long hwnd,
            IAudioControlController audioController,
            IStateObservable<EmulatorSurfaceState> stateObservable,
            IEmulatorSurfaceRequestsController surfaceRequestsController,
            IBattlestarEnvironment battlestarEnvironment)
        {
            _audioController = Require.NotNull(audioController);
            // A zero window handle is rejected, because this value becomes HostDisplayId, which is
            // written onto every host-side request.
            Require.True(new IntPtr(hwnd) != IntPtr.Zero);
            GuestDisplayId = displayId;
            // The card index is read once here, so later requests carry this snapshot rather than
            // asking the audio controller again.
            PcmCardIndex = audioController.PcmCardIndex;
            HostDisplayId = hwnd;
            _stateObservable = Require.NotNull(stateObservable);
            _surfaceRequestsController = Require.NotNull(surfaceRequestsController);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        }

        public int GuestDisplayId { get; }
        private int PcmCardIndex { get; }
        private long HostDisplayId { get; }

        public async Task<bool> HideAsync()
        {
            // Unlike the other forwarding methods, this one builds its own request, taking the
            // window title from the environment's application name with suffix.
            return await _surfaceRequestsController.HideWindowAsync(new HideWindowRequest
            {
                HostDisplayId = HostDisplayId,
                AudioCardIndex = PcmCardIndex,
                Title = _battlestarEnvironment.ApplicationNameWithSuffix
            });
        }

        public Task<bool> SetAndroidDisplayAsync(SetAndroidDisplayRequest request)
        {
            // Any guest id the caller set is overwritten, so the request always targets this
            // surface's display; the caller's object is changed in place.
            request.GuestDisplayId = GuestDisplayId;
            return _surfaceRequestsController.SetAndroidDisplayAsync(request);
        }

        public Task<bool> SetAudioStateRequestAsync(SetAudioStateRequest request)
        {
            // The request is forwarded as given, with no display or audio ids added.
            return _surfaceRequestsController.SetAudioStateRequestAsync(request);
        }

        public void UpdateLaunchGameRequest(LaunchGamePcsRequest request)
        {
            request.GuestDisplayId = GuestDisplayId;
            request.PcmCardIndex = PcmCardIndex;
            // Density is taken from the state current at call time, so a later state change does
            // not alter a request already filled.
            var state = _stateObservable.GetCurrentState();
            // request.DisplaySettings must already be non-null, since only its density is
            // assigned.
            request.DisplaySettings.DisplayDensity = state.KiwiDisplayDensity;
        }

        public void SetInitialVolume(float level, bool isMuted)
        {
            // Both the guest display id and the host handle are passed, which ties the initial
            // volume to this surface.
            _audioController.SetInitialVolume(GuestDisplayId, HostDisplayId, level, isMuted);
        }

        public void SynchronizeVolumeState()
        {
            _audioController.SynchronizeVolumeState();
        }

        public Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request, CancellationToken cancellation)
        {
            request.HostDisplayId = HostDisplayId;
            return _surfaceRequestsController.SetMouseInputModeAsync(request, cancellation);
        }

        public Task<bool> ShowAsync(ShowWindowRequest request)
        {
            request.HostDisplayId = HostDisplayId;
            // Showing a window sets both the host handle and the audio card, matching the fields
            // HideAsync sends.
            request.AudioCardIndex = PcmCardIndex;
            return _surfaceRequestsController.ShowWindowAsync(request);
        }

        public Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request)
        {
            request.GuestDisplayId = GuestDisplayId;
            return _surfaceRequestsController.ShowOverlaySubpageAsync(request);
        }

        public Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request)
        {
            request.HostDisplayId = HostDisplayId;
            return _surfaceRequestsController.UpdateSidebarStateAsync(request);
        }

        public Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request)
        {
            request.HostDisplayId = HostDisplayId;
            return _surfaceRequestsController.EnableSharpeningFilterAsync(request);
        }
    }
}
