/*
 * Connects an emulator screen or window surface to the emulator by forwarding most operations to a
 * surface-requests controller, an audio controller or the emulator module. Hiding is the
 * exception: after the hide request it waits on the observed surface state until the window is
 * gone or invisible, and stops the emulator if that does not happen in time. The constructor
 * subscribes to window-mode, sidebar-action and host lock/unlock events, so those handlers can run
 * as soon as the object exists. Window mode changes from either the emulator module or the sidebar
 * are sent as show-window requests and recorded with the app session id.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Shared.V1;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using static Google.Hpe.Service.V1.WindowState.Types;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    /// <summary>
    /// Provides methods for a legacy (i.e. not the new underlay renderer) PCS.EmulatorScreen or
    /// PCS.EmulatorWindow to interact with the emulator.
    /// </summary>
    internal sealed class LegacyEmulatorSurfaceReadyController : IEmulatorSurfaceReadyController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
        private readonly IEmulatorController _emulatorController;
        private readonly IRecorderLogger _recorderLogger;
        private readonly ExperimentFlagSnapshot.Types.Features _flags;
        private readonly ISystemEventsListener _systemEventsListener;
        private readonly IEmulatorSurfaceRequestsController _surfaceRequestsController;
        private readonly IAudioControlController _audioController;
        /// <summary>
        /// Copied into every launch request by UpdateLaunchGameRequest; the lock and unlock
        /// handlers send -1 instead of this value.
        /// </summary>
        private readonly int _pcmCardIndex;
        /// <summary>
        /// Read-only view of the surface state; HideAsync waits on it, while the launch, volume and
        /// report paths read its current snapshot.
        /// </summary>
        private readonly IStateObservable<EmulatorSurfaceState> _emulatorSurfaceState;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IBackgroundTraceController _backgroundTraceController;
        private readonly System.Guid _appSessionId;

        internal LegacyEmulatorSurfaceReadyController(
            IKiwiEmulatorModule kiwiEmulatorModule,
            IEmulatorController emulatorController,
            IRecorderLogger recorderLogger,
            ExperimentFlagSnapshot.Types.Features flags,
            ISystemEventsListener systemEventsListener,
            IEmulatorSurfaceRequestsController surfaceRequestsController,
            IAudioControlController audioController,
            MutableProtoObservable<EmulatorSurfaceState> emulatorSurfaceState,
            IBattlestarEnvironment battlestarEnvironment,
            int guestDisplayId,
            int pcmCardIndex,
            System.Guid appSessionId,
            IBackgroundTraceController backgroundTraceController)
        {
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            _emulatorController = Require.NotNull(emulatorController);
            _recorderLogger = Require.NotNull(recorderLogger);
            _flags = Require.NotNull(flags);
            _systemEventsListener = Require.NotNull(systemEventsListener);
            _surfaceRequestsController = Require.NotNull(surfaceRequestsController);
            _audioController = Require.NotNull(audioController);
            // Only the read-only view is kept, so this class can observe the surface state but
            // cannot change it.
            _emulatorSurfaceState = Require.NotNull(emulatorSurfaceState).AsStateObservable;
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _backgroundTraceController = Require.NotNull(backgroundTraceController);

            GuestDisplayId = guestDisplayId;
            _pcmCardIndex = pcmCardIndex;
            _appSessionId = appSessionId;

            // These handlers run on whichever thread raises each event, from construction onward.
            _kiwiEmulatorModule.WindowModeSetRequested += HandleWindowModeSetRequested;
            _kiwiEmulatorModule.ProcessSidebarUserActionRequested += HandleProcessSidebarUserActionRequested;
            _systemEventsListener.LockUnlockScreenObserved += HandleHostScreenLockStateChanged;
        }

        public int GuestDisplayId { get; }

        Task<bool> IEmulatorSurfaceReadyController.ShowAsync(ShowWindowRequest request)
        {
            return _surfaceRequestsController.ShowWindowAsync(request);
        }

        async Task<bool> IEmulatorSurfaceReadyController.HideAsync()
        {
            // The flag is in milliseconds, so a value of 5000 gives a five-second limit on the
            // state wait below.
            System.TimeSpan hideWindowTimeout =
                System.TimeSpan.FromMilliseconds(_flags.AppSessionFeature.EmulatorStoppedAfterHideWindowTimeoutMs);
            // A false result means the surface did not answer the hide request, so the method
            // returns without waiting on state or stopping the emulator.
            bool responsive = await _surfaceRequestsController
                .HideWindowAsync(new HideWindowRequest { Title = _battlestarEnvironment.ApplicationNameWithSuffix });
            if (!responsive)
            {
                return false;
            }

            // The predicate holds when the state has no window at all or the window is not
            // visible; WaitUntil yields false if neither happens within the timeout.
            bool hideProcessed = await _emulatorSurfaceState.WaitUntil(
                state => state.Window is not { } window || !window.IsVisible(),
                hideWindowTimeout);
            if (!hideProcessed)
            {
                _log.Error($"Window did not hide in time, marking emulator unhealthy.");
                // The stop task is not awaited, so the method returns false while the stop is
                // still in progress.
                _emulatorController.StopEmulatorAsync(StoppingReason.TransitionFailed);
                return false;
            }

            return true;
        }

        async Task<bool> IEmulatorSurfaceReadyController.SetMouseInputModeAsync(
            SetMouseInputModeRequest request,
            CancellationToken cancellation)
        {
            // The cancellation token is passed through unchanged, so cancelling it is left to the
            // requests controller.
            return await _surfaceRequestsController.SetMouseInputModeAsync(request, cancellation);
        }

        Task<bool> IEmulatorSurfaceReadyController.SetAndroidDisplayAsync(SetAndroidDisplayRequest request)
        {
            return _surfaceRequestsController.SetAndroidDisplayAsync(request);
        }

        Task<bool> IEmulatorSurfaceReadyController.SetAudioStateRequestAsync(SetAudioStateRequest request)
        {
            return _surfaceRequestsController.SetAudioStateRequestAsync(request);
        }

        void IEmulatorSurfaceReadyController.UpdateLaunchGameRequest(LaunchGamePcsRequest request)
        {
            // The caller's request object is changed in place rather than copied.
            request.GuestDisplayId = GuestDisplayId;
            request.PcmCardIndex = _pcmCardIndex;

            // Adjust display settings to match underlay renderer behavior.
            EmulatorSurfaceState state = _emulatorSurfaceState.GetCurrentState();
            // The size is refined first because the density below is computed from the refined
            // size, not from the size the caller supplied.
            request.DisplaySettings.DisplaySize =
                AndroidDisplay.RefineDisplaySize(request.DisplaySettings.DisplaySize, state.InitGuestDisplaySize);
            request.DisplaySettings.DisplayDensity = AndroidDisplay.GetRecommendedDisplayDensity(
                request.DisplaySettings.DisplaySize, state.RecommendedGuestDisplayDensity);
        }

        void IEmulatorSurfaceReadyController.SetInitialVolume(float level, bool isMuted)
        {
            // The first argument is the literal 0, and the host display id comes from the current
            // state snapshot at call time.
            _audioController.SetInitialVolume(
                0, _emulatorSurfaceState.GetCurrentState().HostDisplayId, level, isMuted);
        }

        public void SynchronizeVolumeState()
        {
            _audioController.SynchronizeVolumeState();
        }

        public Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request)
        {
            return _surfaceRequestsController.ShowOverlaySubpageAsync(request);
        }

        public Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request)
        {
            return _surfaceRequestsController.UpdateSidebarStateAsync(request);
        }

        public Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request)
        {
            return _surfaceRequestsController.EnableSharpeningFilterAsync(request);
        }

        private void HandleHostScreenLockStateChanged(LockUnlockScreenEvent e)
        {
            // Any other event value matches no case and does nothing.
            switch (e)
            {
                case LockUnlockScreenEvent.ScreenLocked:
                    // When screen is locked, mute the volume.
                    _log.Info($"muting legacy surface as lock screen event detected.");
                    // The returned task is not awaited, so the handler returns before the mute
                    // request completes and never sees its result.
                    SetAudioStateRequest muteRequest = new SetAudioStateRequest { PcmCardIndex = -1, IsMute = true };
                    _surfaceRequestsController.SetAudioStateRequestAsync(muteRequest);
                    break;
                case LockUnlockScreenEvent.ScreenUnlocked:
                    // When screen is back to be unlocked, restore the volume state.
                    _log.Info($"unmuting legacy surface as unlock screen event detected.");
                    // This sends an unmute request; it does not restore a volume level or mute
                    // state saved before the lock.
                    SetAudioStateRequest unmuteRequest = new SetAudioStateRequest { PcmCardIndex = -1, IsMute = false };
                    _surfaceRequestsController.SetAudioStateRequestAsync(unmuteRequest);
                    break;
            }
        }

        private void HandleWindowModeSetRequested(object sender, SetWindowModeRequestArgs e)
        {
            // An event for another display throws back into the code that raised it; for example,
            // a DisplayId of 2 while GuestDisplayId is 0 throws.
            if (e.DisplayId != GuestDisplayId)
            {
                throw new System.InvalidOperationException(
                    $"event for display id {e.DisplayId}, expected {GuestDisplayId}");
            }

            // Only the mode is set on the request, and the task is not awaited, so the change is
            // logged whatever the outcome.
            _surfaceRequestsController.ShowWindowAsync(new ShowWindowRequest { VmWindowMode = e.Mode });

            LogWindowModeChanged(e.Mode);
        }

        private void LogWindowModeChanged(WindowState.Types.Mode mode)
        {
            // The session id is sent as its string form so the event can be tied to this app
            // session.
            RecordDetails recordDetails = new RecordDetails
            {
                GameSessionDetails = new GameSessionDetails
                {
                    GameSessionId = _appSessionId.ToString()
                }
            };

            // The mode enum value is cast to long and used as the event's descriptor value.
            _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.VmWindowModeChanged, (long)mode,
                recordDetails);
        }

        private void HandleProcessSidebarUserActionRequested(
            object sender, ProcessSidebarUserActionArgs e)
        {
            // This request is sent only for the three cases that break out of the switch; every
            // other case returns first.
            var request = new ShowOverlaySubpageRequest();
            switch (e.Action.ActionCase)
            {
                case SidebarUserAction.ActionOneofCase.ExitGame:
                    request.ExitGame = e.Action.ExitGame;
                    break;
                case SidebarUserAction.ActionOneofCase.EditVisualSettings:
                    request.EditVisualSettings = e.Action.EditVisualSettings;
                    break;
                case SidebarUserAction.ActionOneofCase.EditGameControls:
                    request.EditGameControls = e.Action.EditGameControls;
                    break;
                case SidebarUserAction.ActionOneofCase.ShowGameControlHints:
                    // Control hints go through the emulator module's own request controller rather
                    // than the surface requests controller, and they target this guest display.
                    _kiwiEmulatorModule.RequestController.SetOverlayStateRequestAsync(new SetOverlayStateRequest
                    {
                        GuestDisplayId = GuestDisplayId, GameControlHintsEnabled = e.Action.ShowGameControlHints
                    });
                    return;
                case SidebarUserAction.ActionOneofCase.ReportClick:
                    // When the flag is off, a report click is dropped silently; in both cases the
                    // handler returns without sending an overlay request.
                    if (_flags.SidebarFeature.EnableReportButton)
                    {
                        _backgroundTraceController.TriggerReportPerformanceAnalysisAsync(
                            _emulatorSurfaceState.GetCurrentState().HostDisplayId);
                    }

                    return;

                case SidebarUserAction.ActionOneofCase.SetWindowMode:
                    var showWindowRequest = new ShowWindowRequest();
                    // Only Fullscreen and Window are mapped; any other value is logged and
                    // dropped, and nothing is sent or recorded.
                    switch (e.Action.SetWindowMode)
                    {
                        case GameSetting.Types.WindowMode.Fullscreen:
                            showWindowRequest.VmWindowMode = Mode.Fullscreen;
                            break;
                        case GameSetting.Types.WindowMode.Window:
                            showWindowRequest.VmWindowMode = Mode.Window;
                            break;
                        default:
                            _log.Error($"Received unknown window mode {e.Action.SetWindowMode} from sidebar.");
                            return;
                    }

                    _surfaceRequestsController.ShowWindowAsync(showWindowRequest);
                    // The mapped VM mode is recorded right after the request is issued, without
                    // waiting for it to complete.
                    LogWindowModeChanged(showWindowRequest.VmWindowMode);

                    return;

                default:
                    // Unhandled action cases, including an unset one, are logged at debug level
                    // and otherwise ignored.
                    _log.Debug($"Ignoring SidebarUserAction {e.Action}");
                    return;
            }

            // Reached only for ExitGame, EditVisualSettings and EditGameControls, with exactly one
            // of those fields set on the request.
            _surfaceRequestsController.ShowOverlaySubpageAsync(request);
        }
    }
}
