/*
 * Manages one emulator display surface for an app session and publishes its state as an
 * observable. Activation acquires the emulator, audio and surface-request controllers. The
 * surface-ready controller is then built asynchronously: it adds a guest display, seeds the state,
 * records the display info and starts watching Android display metadata. Host and guest requests
 * are forwarded as events only when their display id or audio card matches this surface. KiwiVM
 * display reports and Android metadata changes are merged into the state field by field.
 * Invalidation releases audio, unsubscribes and removes the display, stopping the emulator if
 * removal fails.
 */
using Google.Hpe.Scoping;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Utils.AutoFactory;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.Dialogs;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SidebarUserAction = Google.Play.Games.Shared.V1.SidebarUserAction;
using Google.Play.Games.Shared.V1;
using LaunchGamePcsRequest = Google.Hpe.Service.V1.LaunchGamePcsRequest;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    /// <summary>
    /// A scope that manages surface states individually. Invalidates when the surface is destroyed,
    /// and brings back a new surface after invalidation.
    /// </summary>
    public sealed class EmulatorSurfaceScope : Scope, IEmulatorSurfaceController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Runs once for the type, before the first instance or static member is used, so the
        /// state's log format handler is registered with the shared logger a single time rather
        /// than per scope.
        /// </summary>
        static EmulatorSurfaceScope()
        {
            EmulatorSurfaceState.AddLogFormatHandler(_log);
        }

        /// <summary>
        /// Starts from DefaultState, whose window is hidden with an unspecified mode. Because of
        /// that, the first visible KiwiVM report counts as a visibility change in
        /// ProcessSurfaceState.
        /// </summary>
        private readonly MutableProtoObservable<EmulatorSurfaceState> _emulatorSurfaceState =
            new MutableProtoObservable<EmulatorSurfaceState>(DefaultState);
        private readonly IRecorderLogger _recorderLogger;

        /// <summary>
        /// Created on the main-thread dispatcher the first time the window goes fullscreen, then
        /// reused for later fullscreen transitions of this scope.
        /// </summary>
        private OverlayShortcutHintWindow? _overlayShortcutHintWindow;
        /// <summary>
        /// Set in OnActivatingAsync. Later code dereferences it with the null-forgiving operator,
        /// relying on activation having run first.
        /// </summary>
        private IEmulatorController? _emulatorController;
        /// <summary>
        /// Obtained from the emulator-ready scope during activation and handed to the surface-ready
        /// controller once a display exists.
        /// </summary>
        private IEmulatorSurfaceRequestsController? _emulatorSurfaceRequestsController;

        private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
        private readonly IEmulatorGuestDisplayManager _guestDisplayManager;
        private readonly LaunchGamePcsRequest _launchGameRequest;
        private readonly IEmulatorModule _emulatorModule;
        private readonly ExperimentFlagSnapshot.Types.Features _flags;
        private readonly IBackgroundTraceModule _backgroundTraceModule;
        private readonly IFeedbackModule _feedbackModule;
        private readonly BuiltScopedEntity<IEmulatorSurfaceReadyController> _surfaceReadyController;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Passed to AddDisplayAsync so the guest display is placed on this monitor.
        /// </summary>
        private readonly long _monitorHandle;
        private readonly Dispatcher _mainThreadDispatcher;
        private readonly Guid _appSessionId;

        /// <summary>
        /// Acquired on activation and released on invalidation. Its PcmCardIndex filters volume
        /// events and is copied into the surface state and the ready controller.
        /// </summary>
        private IAudioControlController? _audioController;
        /// <summary>
        /// Null until the guest display has been added. Every display-id check compares against it,
        /// so requests and KiwiVM reports arriving earlier are ignored, and a non-null value tells
        /// invalidation there is a display to remove.
        /// </summary>
        private IEmulatorGuestDisplayManager.DisplayInfo? _displayInfo;

        /// <summary>
        /// Injected services come from the Factory below; the recorder logger, flags, launch
        /// request, monitor handle and session id are supplied per call to Factory.Create.
        /// </summary>
        [AutoFactory]
        private EmulatorSurfaceScope(
            [Injected] IKiwiEmulatorModule kiwiEmulatorModule,
            [Injected] IEmulatorGuestDisplayManager guestDisplayManager,
            [Injected] IEmulatorModule emulatorModule,
            [Injected] IBackgroundTraceModule backgroundTraceModule,
            [Injected] IFeedbackModule feedbackModule,
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            [Injected] Dispatcher mainThreadDispatcher,
            IRecorderLogger recorderLogger,
            ExperimentFlagSnapshot.Types.Features flags,
            LaunchGamePcsRequest launchGameRequest,
            long monitorHandle,
            Guid appSessionId)
        {

            // Reference arguments are checked with NotNull; the monitor handle and session id are
            // value types and are stored as given.
            _recorderLogger = recorderLogger.NotNull();
            _kiwiEmulatorModule = kiwiEmulatorModule.NotNull();
            _guestDisplayManager = guestDisplayManager.NotNull();
            _emulatorModule = emulatorModule.NotNull();
            _flags = flags.NotNull();
            _backgroundTraceModule = backgroundTraceModule.NotNull();
            _feedbackModule = feedbackModule.NotNull();
            _battlestarEnvironment = battlestarEnvironment.NotNull();
            _launchGameRequest = launchGameRequest.NotNull();
            _mainThreadDispatcher = mainThreadDispatcher.NotNull();
            // Exposes this scope as its own controller only while the scope is active.
            AsScopedController = WhenActive().JustProvide<IEmulatorSurfaceController>(this);
            // The ready controller is produced by ProvideEmulatorSurfaceReadyControllerAsync once
            // the scope is active. It therefore becomes available only after a guest display has
            // been added successfully.
            _surfaceReadyController = WhenActive()
                .AsyncProvide<IEmulatorSurfaceReadyController>(ProvideEmulatorSurfaceReadyControllerAsync);
            _monitorHandle = monitorHandle;
            _appSessionId = appSessionId;

        }

        public IStateObservable<EmulatorSurfaceState> ObservableEmulatorSurfaceState =>
            _emulatorSurfaceState.AsStateObservable;

        /// <summary>
        /// Returns the scoped entity itself, so callers can wait for or react to the ready
        /// controller rather than receive it immediately.
        /// </summary>
        public Scoped<IEmulatorSurfaceReadyController> GetSurfaceReadyController()
        {
            return _surfaceReadyController;
        }

        /// <summary>
        /// Only logs and invalidates; the actual cleanup of audio, the event subscription and the
        /// guest display happens in OnInvalidatedAsync.
        /// </summary>
        public void Destroy()
        {
            _log.Info(
                $"destroying surface scope and all its resources"
            );
            Invalidate();
        }


        /// <summary>
        /// Raised by HandleAndroidResolutionChangeRequested only when the request's host or guest
        /// display id matches this surface.
        /// </summary>
        public event EventHandler<SetAndroidResolutionArgs>? AndroidResolutionChangeRequested;

        /// <summary>
        /// Raised only for volume requests whose PCM card index equals this scope's audio
        /// controller card.
        /// </summary>
        public event EventHandler<ChangeVolumeSettingArgs>? VolumeSettingChangeRequested;

        /// <summary>
        /// Raised only for exit requests addressed to this surface's display.
        /// </summary>
        public event EventHandler<AppExitRequestedArgs>? AppExitRequested;

        /// <summary>
        /// Raised either from a SetSidebarVisibility sidebar action or from an incoming toggle
        /// request whose guest display id matches.
        /// </summary>
        public event EventHandler<ToggleSidebarVisibilityRequestArgs>? ToggleSidebarVisibilityRequested;
        /// <summary>
        /// Raised only when the request's display id matches this surface.
        /// </summary>
        public event EventHandler<UseKiwiMouseArgs>? GuestUseKiwiMouseRequested;

        public Scoped<IEmulatorSurfaceController> AsScopedController { get; }

        /// <summary>
        /// Order matters: the emulator-ready scope comes from the emulator controller acquired
        /// first, and the surface-requests controller comes from that ready scope. The audio
        /// controller is requested without restricting it to card 0.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (_emulatorController, var kiwiEmulatorController) = await AddGuardiansAsync(
                _emulatorModule.Controller,
                _kiwiEmulatorModule.Controller
            );

            var emulatorReadyController = await AddGuardiansAsync(_emulatorController.GetEmulatorReadyScope());

            _audioController = await AddGuardiansAsync(
                _kiwiEmulatorModule.RequestController.GetAvailableAudioController(onlyCard0: false));
            _emulatorSurfaceRequestsController =
                await AddGuardiansAsync(emulatorReadyController.GetSurfaceRequestsController());
            // Subscribed last and removed in OnInvalidatedAsync. The handler also ignores reports
            // until _displayInfo is set and once the scope is invalidated.
            _kiwiEmulatorModule.KiwiVmDisplayStateReceived +=
                HandleKiwiVmDisplayStateReceived;
        }

        /// <summary>
        /// Audio is released and the KiwiVM subscription is removed before any display work, so
        /// these run even when no display was ever added.
        /// </summary>
        protected override async Task OnInvalidatedAsync(Task dependentTask)
        {
            // Release audio controller by removing instance of device from KiwiEmulator.
            _audioController?.Release();
            _kiwiEmulatorModule.KiwiVmDisplayStateReceived -= HandleKiwiVmDisplayStateReceived;

            // The display was never added, for example when invalidation happened before or during
            // WaitUntilDisplayAddedAsync.
            if (!_displayInfo.HasValue)
            {
                // No need to remove displays if there are no displays
                return;
            }

            IEmulatorGuestDisplayManager.DisplayInfo displayInfo = _displayInfo.Value;

            try
            {
                // A false result means the guest display could not be removed. The emulator is
                // then stopped with an external-state-change reason instead of being left with a
                // stray display.
                if (!await _guestDisplayManager.RemoveDisplayAsync(_recorderLogger,
                        displayInfo.HostDisplay.Id,
                        displayInfo.GuestDisplayMetadata.AndroidDisplayId))
                {
                    _log.Error($"Failed to remove display with host id {displayInfo.HostDisplay.Id}",
                        $"and guest id {displayInfo.GuestDisplayMetadata.AndroidDisplayId}");
                    await _emulatorController!.StopEmulatorAsync(
                        Stopping.Types.StoppingReason.StoppingDueToExternalStateChange);
                }
            }
            catch (ObjectDisposedException)
            {
                // This could happen if the KiwiVM process is terminated after we check its status.
                _log.Error($"Failed to remove display with host id: {displayInfo.HostDisplay.Id},",
                    "no longer connected to kiwi");
            }
        }

        /// <summary>
        /// Forwards the resolution request only when DisplayIdMatches confirms it targets this
        /// surface.
        /// </summary>
        internal void HandleAndroidResolutionChangeRequested(SetAndroidResolutionArgs args)
        {
            if (DisplayIdMatches(args.DisplayId))
            {
                AndroidResolutionChangeRequested?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Volume requests carry a PCM card index rather than a display id, so they are matched
        /// against this scope's audio controller card.
        /// </summary>
        internal void HandleVolumeSettingChangeRequested(ChangeVolumeSettingArgs args)
        {
            if (args.PcmCardIndex == _audioController?.PcmCardIndex)
            {
                VolumeSettingChangeRequested?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Exit requests are forwarded only for this surface's display, so other surfaces in the
        /// same session are unaffected.
        /// </summary>
        internal void HandleAppExitRequested(AppExitRequestedArgs args)
        {
            var displayIdMatches = DisplayIdMatches(args.DisplayId);
            if (displayIdMatches)
            {
                AppExitRequested?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Handles sidebar actions for this surface. Actions that open an overlay subpage fill the
        /// request and break to the shared send after the switch. Every other action is handled in
        /// place and returns early.
        /// </summary>
        internal void HandleProcessSidebarUserActionRequested(ProcessSidebarUserActionArgs args)
        {
            if (!DisplayIdMatches(args.DisplayId))
            {
                return;
            }

            // Besides the display match, the guest Android display id is required, because overlay
            // and sidebar requests are addressed by it.
            if (_displayInfo?.GuestDisplayMetadata.AndroidDisplayId is not { } displayId)
            {
                return;
            }

            var request = new ShowOverlaySubpageRequest();
            switch (args.Action.ActionCase)
            {
                case SidebarUserAction.ActionOneofCase.ExitGame:
                    request.ExitGame = args.Action.ExitGame;
                    break;
                case SidebarUserAction.ActionOneofCase.EditVisualSettings:
                    request.EditVisualSettings = args.Action.EditVisualSettings;
                    break;
                case SidebarUserAction.ActionOneofCase.EditGameControls:
                    request.EditGameControls = args.Action.EditGameControls;
                    break;
                case SidebarUserAction.ActionOneofCase.ShowGameControlHints:
                    // Sent without awaiting; showing control hints only toggles overlay state and
                    // does not open a subpage.
                    _kiwiEmulatorModule.RequestController.SetOverlayStateRequestAsync(
                        new SetOverlayStateRequest
                        {
                            GuestDisplayId = displayId,
                            GameControlHintsEnabled = args.Action.ShowGameControlHints
                        });
                    return;
                // Translates the settings window mode into the VM window mode; an unrecognised
                // value is logged and nothing is sent.
                case SidebarUserAction.ActionOneofCase.SetWindowMode:
                    // If the WindowMode is the same, this is a no-op.
                    // emulatorInputModule relies on this to make sure OnModeChange will always be called
                    // and relative mouse tracking is always started correctly.
                    var showWindowRequest = new ShowWindowRequest();
                    switch (args.Action.SetWindowMode)
                    {
                        case GameSetting.Types.WindowMode.Windowed:
                            showWindowRequest.VmWindowMode = WindowState.Types.Mode.Windowed;
                            break;
                        case GameSetting.Types.WindowMode.Fullscreen:
                            showWindowRequest.VmWindowMode = WindowState.Types.Mode.Fullscreen;
                            break;
                        default:
                            _log.Error(
                                $"Received unknown window mode {args.Action.SetWindowMode} from sidebar.");
                            return;
                    }

                    // The ShowAsync call runs when the ready controller is active, while the mode
                    // change is logged right away without waiting for it to complete.
                    WhenActive(_surfaceReadyController)
                        .AsyncCall((c, _) => c.ShowAsync(showWindowRequest));

                    LogWindowModeChanged(showWindowRequest.VmWindowMode);
                    return;
                case SidebarUserAction.ActionOneofCase.SetSidebarVisibility:
                    // The raised event only asks for a toggle and carries no target visibility.
                    // The current sidebar visibility is therefore compared first: if it is already
                    // visible and "visible" is requested, a toggle would wrongly hide it, so the
                    // request is ignored.
                    if (_flags.SidebarFeature.EnableSidebarCollapsibility)
                    {
                        if (Equals(args.Action.SetSidebarVisibility,
                                _emulatorSurfaceState.GetCurrentState().SidebarState?.SidebarVisibility))
                        {
                            _log.Info(
                                "Ignoring SetSidebarVisibility as the requested sidebar visibility is the same ",
                                "as the current visibility.");
                            return;
                        }

                        var toggleRequest = new ToggleSidebarVisibilityRequestArgs(
                            new ToggleSidebarVisibilityRequest
                            {
                                GuestDisplayId = displayId,
                            });
                        ToggleSidebarVisibilityRequested?.Invoke(this, toggleRequest);
                    }

                    return;
                // With the report flag on, a performance-analysis trace is triggered for the host
                // display when one exists. Feedback is launched either way, and neither task is
                // awaited here.
                case SidebarUserAction.ActionOneofCase.ReportButtonClicked:
                    if (_flags.SidebarFeature.EnableReportButton)
                    {
                        if (_displayInfo?.HostDisplay.Id is { } hostDisplayId)
                        {
                            WhenActive(_backgroundTraceModule.Controller)
                                .AsyncCall(
                                    (c, ct) => c.TriggerReportPerformanceAnalysisAsync(hostDisplayId, ct));
                        }

                        RequestForegroundingPermissionAndLaunchFeedbackAsync();
                    }

                    return;
                default:
                    // no-op for actions not related to EmulatorSurfaceState
                    _log.Debug($"Ignoring SidebarUserAction {args.Action}");
                    return;
            }

            // Send overlay a sidebar buttons clicked request to show overlay subpage.
            WhenActive(_surfaceReadyController)
                .AsyncCall((c, _) => c.ShowOverlaySubpageAsync(request));
        }

        /// <summary>
        /// The foregrounding permission request completes before feedback is launched. The caller
        /// does not await this task.
        /// </summary>
        private async Task RequestForegroundingPermissionAndLaunchFeedbackAsync()
        {
            await _kiwiEmulatorModule.RequestForegroundingPermissionAsync();
            _feedbackModule.LaunchFeedback(new LaunchFeedbackRequest
            {
                FeedbackEntryPoint = FeedbackEntryPoint.Games
            });
        }

        /// <summary>
        /// A guest id is compared with the Android display id and a host id with the host display
        /// id. For example, Guest(3) matches only when this surface's guest display is 3. Before
        /// _displayInfo is set, both comparisons are against null and yield false. Any other
        /// subtype throws.
        /// </summary>
        private bool DisplayIdMatches(SurfaceEventArgs.SourceDisplayId displayId)
        {
            return displayId switch
            {
                SurfaceEventArgs.SourceDisplayId.Guest id => id.GuestDisplayId ==
                                                             _displayInfo?.GuestDisplayMetadata.AndroidDisplayId,
                SurfaceEventArgs.SourceDisplayId.Host id => id.HostDisplayId ==
                                                            _displayInfo?.HostDisplay.Id,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Processes and updates the emulator surface state based on received display information from KiwiEmulator.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="KiwiVmDisplayStateReceivedArgs"/> containing the display state information.</param>
        private void HandleKiwiVmDisplayStateReceived(object? sender, KiwiVmDisplayStateReceivedArgs e)
        {
            // Ignores reports after invalidation, reports without state, reports before a display
            // is added, and reports for another host display.
            if (IsInvalidated ||
                e.State is not { } state ||
                _displayInfo?.HostDisplay.Id is not { } id ||
                state.HostDisplayId != id)
            {
                return;
            }

            // Captured before mutation so ProcessSurfaceState can tell which window mode and
            // visibility were in effect before this report.
            var oldState = _emulatorSurfaceState.GetCurrentState();
            using var mutator = _emulatorSurfaceState.Mutate(out var mutableState);
            // Commit is off until a field actually differs, so a report that changes nothing does
            // not publish a new state. The mutator is disposed at the end of the method, after
            // ProcessSurfaceState has run.
            mutator.SetShouldCommit(false);

            // Update Window value in EmulatorSurfaceState if the current values differs
            if (!Equals(mutableState.Window, state.WindowState))
            {
                mutableState.Window = state.WindowState;
                mutator.SetShouldCommit(true);
            }

            // Update DisplayRatio value in EmulatorSurfaceState if the current values differs
            if (!Equals(mutableState.DisplayRatio, state.DisplayRatio))
            {
                mutableState.DisplayRatio = state.DisplayRatio;
                mutator.SetShouldCommit(true);
            }

            // Only the mouse input mode is copied into a fresh InputState, so the comparison below
            // ignores any other input fields; a missing input state maps to null.
            var updatedInputState = state.InputState == null
                ? null
                : new EmulatorSurfaceState.Types.InputState
                {
                    MouseInputMode = state.InputState.MouseInputMode
                };
            if (!Equals(mutableState.InputState, updatedInputState))
            {
                mutableState.InputState = updatedInputState;
                mutator.SetShouldCommit(true);
            }

            // Copies just the event code and report timestamp, so a repeated event with the same
            // code and timestamp does not trigger a commit.
            var updatedWindowEvent = state.LastWindowEvent == null
                ? null
                : new KiwiVmState.Types.WindowEvent
                {
                    EventCode = state.LastWindowEvent.EventCode,
                    ReportTimestampMs = state.LastWindowEvent.ReportTimestampMs,
                };
            if (!Equals(mutableState.LastWindowEvent, updatedWindowEvent))
            {
                mutableState.LastWindowEvent = updatedWindowEvent;
                mutator.SetShouldCommit(true);
            }

            // Update HMonitor value in EmulatorSurfaceState if the current values differs
            if (!Equals(mutableState.MonitorHandle, state.Hmonitor))
            {
                mutableState.MonitorHandle = state.Hmonitor;
                mutator.SetShouldCommit(true);
            }

            // Update SidebarState value in EmulatorSurfaceState if the current values differs
            if (!Equals(mutableState.SidebarState, state.SidebarState))
            {
                mutableState.SidebarState = state.SidebarState;
                mutator.SetShouldCommit(true);
            }

            // Update window handle value in EmulatorSurfaceState if the current values differs
            if (!Equals(mutableState.WindowHandle, state.WindowHandle))
            {
                mutableState.WindowHandle = state.WindowHandle;
                mutator.SetShouldCommit(true);
            }

            // Receives the mutated, not yet committed state, so the comparison is between the
            // pre-report snapshot and the new values.
            ProcessSurfaceState(oldState, mutableState);
        }

        /// <summary>
        /// Acts only on visible windows when the mode changed to a known value or the visibility
        /// changed. Example: from the default (hidden, unspecified) to visible fullscreen, both
        /// flags are true. Window settings go to the overlay, volume is resynchronised and the hint
        /// is shown. Going visible to hidden returns at the visibility check, so hiding triggers
        /// nothing.
        /// </summary>
        private void ProcessSurfaceState(
            EmulatorSurfaceState oldState,
            EmulatorSurfaceState state)
        {
            if (state.Window is not { } window)
            {
                return;
            }

            if (_displayInfo?.GuestDisplayMetadata.AndroidDisplayId is not { } guestDisplayId)
            {
                return;
            }

            // Only update GIA when the Window state indicates visible
            if (!window.IsVisible())
            {
                return;
            }

            // A switch to an unknown mode is not treated as a mode change, though a visibility
            // change can still trigger processing.
            var isModeChange = window.IsModeKnown() &&
                               !Equals(oldState.Window?.Mode, window.Mode);
            var isVisibilityChange = !Equals(oldState.Window?.Visibility, window.Visibility);
            // There is no change that we care about
            if (!isModeChange && !isVisibilityChange)
            {
                return;
            }

            _log.Info($"informing overlay that surface window mode is {window.Mode} or visibility ",
                "has changed.");
            // Sent without awaiting; the overlay is told the new mode for this guest display.
            _kiwiEmulatorModule.RequestController.SendWindowSettingsAsync(new WindowSettingsState
            {
                GuestDisplayId = guestDisplayId,
                WindowMode = window.Mode
            });

            _log.Info(
                "synchronizing volume setting as the surface window mode or visibility has changed.");
            _audioController!.SynchronizeVolumeState();

            // The hint window is UI, so it is created and animated on the main-thread dispatcher,
            // on the monitor reported in this state.
            if (window.Mode == WindowState.Types.Mode.Fullscreen)
            {
                // Show the shortcut hint overlay that will slide in from the left
                _mainThreadDispatcher.InvokeAsync(() =>
                {
                    _overlayShortcutHintWindow ??= OverlayShortcutHintWindow.Create();

                    _overlayShortcutHintWindow.SlideInAndOutFromScreenLeftEdge(
                        new IntPtr(state.MonitorHandle));
                });
            }
        }

        /// <summary>
        /// Starts an asynchronous task to observe changes in the AndroidDisplayMetadata for a specific guest display
        /// for the duration of the scope.
        /// </summary>
        /// <param name="guestDisplayId">The ID of the guest display whose AndroidDisplayMetadata is to be observed.</param>
        private async Task ObserveAndroidDisplayAsync(int guestDisplayId)
        {
            // Runs until the scope's InvalidationToken cancels the enumeration. Every exception is
            // caught and logged, so the unawaited task started in
            // ProvideEmulatorSurfaceReadyControllerAsync does not end in an unobserved fault.
            try
            {
                // The selector picks this guest display's metadata out of the KiwiEmulator state.
                // Each change of that selection is yielded, including null when the display is
                // absent, and null values are skipped below.
                await foreach (var (_, androidDisplayMetadata) in
                               _kiwiEmulatorModule.ObservableKiwiEmulatorState.AllChangesOfAsync(
                                   kiwiEmulatorState => kiwiEmulatorState.PcsState?.AndroidDisplays?.Displays
                                       ?.FirstOrDefault(d => d.AndroidDisplayId == guestDisplayId),
                                   InvalidationToken))
                {
                    if (androidDisplayMetadata != null)
                    {
                        ProcessAndroidDisplay(androidDisplayMetadata);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _log.Info(
                    $"Done observing AndroidDisplayMetadata for guest display {guestDisplayId}.");
            }
            catch (Exception ex)
            {
                _log.Error(
                    $"Unexpected exception in ObserveAndroidDisplayAsync: {ex:full}");
            }
        }

        /// <summary>
        /// Processes the AndroidDisplayMetadata received and updates the emulator surface state accordingly.
        /// </summary>
        /// <param name="androidDisplayMetadata">The metadata associated with the Android display.</param>
        private void ProcessAndroidDisplay(AndroidDisplayMetadata? androidDisplayMetadata)
        {
            // The state's sync root is held for the whole update. Because using declarations
            // dispose in reverse order, the mutator is disposed before the lock is released.
            using var syncRoot = Lock.On(_emulatorSurfaceState.SyncRoot);
            if (androidDisplayMetadata == null)
            {
                _log.Warn(
                    "ProcessAndroidDisplay called with null AndroidDisplayMetadata");
                return;
            }

            // Like the KiwiVM handler, it commits only when at least one of the copied fields
            // differs from the current state.
            using var mutator = _emulatorSurfaceState.Mutate(out var updatedState);
            mutator.SetShouldCommit(false);
            if (!Equals(updatedState.ForegroundTask,
                    androidDisplayMetadata.ForegroundTask))
            {
                if (androidDisplayMetadata.ForegroundTask?.IsForeground == false)
                {
                    // PCS is not guaranteed to clear foreground_task before reporting the new stopped_task.
                    // foreground_task present but IsForeground = false is as good as having foreground_task = null.
                    _log.Error(
                        $"Foreground task is present, but IsForeground is false for",
                        $"{androidDisplayMetadata.ForegroundTask.PackageName}.",
                        $"Removing current foreground task.");
                    updatedState.ForegroundTask = null;
                }
                else
                {
                    // Task messages are cloned so the stored state does not share instances with
                    // the KiwiEmulator state.
                    updatedState.ForegroundTask = androidDisplayMetadata.ForegroundTask?.Clone();
                }

                mutator.SetShouldCommit(true);
            }

            if (!Equals(updatedState.StoppedTask, androidDisplayMetadata.StoppedTask))
            {
                _log.Debug(
                    $"EmulatorSurfaceState updated with reason");

                updatedState.StoppedTask = androidDisplayMetadata.StoppedTask?.Clone();
                mutator.SetShouldCommit(true);
            }

            if (!Equals(updatedState.OverlayVisibility, androidDisplayMetadata.OverlayVisibility))
            {
                updatedState.OverlayVisibility = androidDisplayMetadata.OverlayVisibility;
                mutator.SetShouldCommit(true);
            }

            if (!Equals(updatedState.OverlayState, androidDisplayMetadata.OverlayState))
            {
                updatedState.OverlayState = androidDisplayMetadata.OverlayState;
                mutator.SetShouldCommit(true);
            }

            if (!Equals(updatedState.GuestDisplaySettings, androidDisplayMetadata
                    .AndroidDisplaySettings))
            {
                updatedState.GuestDisplaySettings =
                    androidDisplayMetadata.AndroidDisplaySettings;
                mutator.SetShouldCommit(true);
            }
        }

        /// <summary>
        /// Window mode requests are addressed by guest display id only. They are dropped until the
        /// ready controller is active, and logged once the show call is queued.
        /// </summary>
        internal void HandleWindowModeSetRequest(SetWindowModeRequestArgs e)
        {
            if (!VerifyGuestDisplayId(e.DisplayId))
            {
                return;
            }

            if (!_surfaceReadyController.IsActive)
            {
                return;
            }

            WhenActive(_surfaceReadyController).AsyncCall((c, _) =>
                c.ShowAsync(new ShowWindowRequest
                {
                    VmWindowMode = e.Mode,
                }));

            LogWindowModeChanged(e.Mode);
        }

        /// <summary>
        /// Returns false until the display has been added, because the null-conditional yields no
        /// id to match.
        /// </summary>
        private bool VerifyGuestDisplayId(int displayId)
        {
            return _displayInfo?.GuestDisplayMetadata.AndroidDisplayId is { } id && displayId == id;
        }

        /// <summary>
        /// Records the mode's numeric enum value as the event descriptor, tagged with this app
        /// session's id as a string.
        /// </summary>
        private void LogWindowModeChanged(WindowState.Types.Mode mode)
        {
            var recordDetails = new RecordDetails
            {
                GameSessionDetails = new GameSessionDetails
                {
                    GameSessionId = _appSessionId.ToString()
                }
            };

            _recorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.General2WindowModeChanged,
                (long)mode,
                recordDetails);
        }

        /// <summary>
        /// Matches the guest display id carried inside the request and re-raises the same arguments
        /// unchanged.
        /// </summary>
        internal void HandleToggleSidebarVisibilityRequested(ToggleSidebarVisibilityRequestArgs e)
        {
            if (!VerifyGuestDisplayId(e.Request.GuestDisplayId))
            {
                return;
            }

            this.ToggleSidebarVisibilityRequested?.Invoke(this, e);
        }

        internal void HandleGuestUseKiwiMouseRequested(UseKiwiMouseArgs args)
        {
            if (!DisplayIdMatches(args.DisplayId))
            {
                return;
            }

            GuestUseKiwiMouseRequested?.Invoke(this, args);
        }

        /// <summary>
        /// The state is seeded in one mutation that always commits, and _displayInfo is assigned
        /// afterwards. Handlers that wait on _displayInfo therefore start only once the state
        /// already carries the display ids.
        /// </summary>
        private async Task<IEmulatorSurfaceReadyController> ProvideEmulatorSurfaceReadyControllerAsync(CancellationToken cancellationToken)
        {
            var displayInfo = await WaitUntilDisplayAddedAsync(cancellationToken);
            
            _emulatorSurfaceState.Mutate(state =>
            {
                state.GuestDisplayId = displayInfo.GuestDisplayMetadata.AndroidDisplayId;
                state.HostDisplayId = displayInfo.HostDisplay.Id;
                state.PcmCardIndex = _audioController!.PcmCardIndex;
                state.GuestDisplaySettings = displayInfo.GuestDisplayMetadata.AndroidDisplaySettings;
                state.ForegroundTask = displayInfo.GuestDisplayMetadata.ForegroundTask;
                state.OverlayVisibility = displayInfo.GuestDisplayMetadata.OverlayVisibility;
                state.KiwiDisplayDensity = displayInfo.HostDisplay.Density;
                return true;
            });

            _displayInfo = displayInfo;

            // Deliberately not awaited; the observation runs in the background until the scope is
            // invalidated.
            ObserveAndroidDisplayAsync(displayInfo.GuestDisplayMetadata.AndroidDisplayId);

            // The ready controller is built from the added display's ids, the audio controller,
            // the shared state observable and the surface-requests controller.
            return new EmulatorSurfaceReadyController(
                displayInfo.GuestDisplayMetadata.AndroidDisplayId,
                displayInfo.HostDisplay.Id,
                _audioController!,
                _emulatorSurfaceState.AsStateObservable,
                _emulatorSurfaceRequestsController!,
                _battlestarEnvironment);
        }
        
        private async Task<IEmulatorGuestDisplayManager.DisplayInfo> WaitUntilDisplayAddedAsync(CancellationToken cancellationToken)
        {
            var displaySettings = _launchGameRequest.DisplaySettings;
            
            _log.Info(
                $"adding android display with settings: {displaySettings} and monitor {_monitorHandle}");

            // The blocklist is a comma-separated list of package names matched exactly, without
            // trimming. With "com.a,com.b", package com.b gets the flip model disabled, while
            // "com.a, com.b" would not match com.b because of the space. A null or empty list
            // enables it.
            var blocklist = _flags.GfxstreamPerformanceFeature?.DxgiFlipModelBlocklist;
            var enableDxgiFlipModel = string.IsNullOrEmpty(blocklist) || !blocklist.Split(',')
                .Contains(_launchGameRequest.PackageName);
            if (!enableDxgiFlipModel)
            {
                _log.Info(
                    $"{_launchGameRequest.PackageName} blocklisted from using DXGI flip model");
            }

            var displayInfo = await _guestDisplayManager.AddDisplayAsync(
                _recorderLogger,
                new AddGuestDisplayRequest
                {
                    DisplaySettings = displaySettings,
                    MonitorHandle = _monitorHandle,
                    EnableDxgiFlipModel = enableDxgiFlipModel,
                },
                cancellationToken);
            
            if (displayInfo is { } addedDisplay)
            {
                // A host or guest id of 0 is treated as a failed add, just like a null result.
                if (addedDisplay.HostDisplay.Id != 0 && addedDisplay.GuestDisplayMetadata.AndroidDisplayId != 0)
                {
                    return addedDisplay;
                }
            }

            _log.Error(
                $"adding display failed. valid return={displayInfo != null},", 
                $"invalid host id={displayInfo?.HostDisplay.Id} or",
                $"invalid guest id={displayInfo?.GuestDisplayMetadata.AndroidDisplayId}");
            // On failure the emulator is stopped and the scope invalidated. The exception then
            // aborts this provision, so the ready controller is never produced.
            await _emulatorController!.StopEmulatorAsync(
                Stopping.Types.StoppingReason.StoppingDueToAddGuestDisplayFailed);
            Invalidate();
            throw new ScopeOperationAbortedException();
        }

        /// <summary>
        /// Builds a new instance on each access. Its hidden window with an unspecified mode is the
        /// baseline that the first KiwiVM report is compared against.
        /// </summary>
        private static EmulatorSurfaceState DefaultState
        {
            get
            {
                return new EmulatorSurfaceState()
                {
                    Window = new WindowState()
                    {
                        Visibility = WindowState.Types.Visibility.Hidden,
                        Mode = WindowState.Types.Mode.Unspecified,
                    }
                };
            }
        }

        /// <summary>
        /// Holds the injected services so callers supply only the per-session arguments. Create
        /// passes them all to the private constructor, which performs the null checks.
        /// </summary>
        public class Factory
        {
            private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
            private readonly IEmulatorGuestDisplayManager _guestDisplayManager;
            private readonly IEmulatorModule _emulatorModule;
            private readonly IBackgroundTraceModule _backgroundTraceModule;
            private readonly IFeedbackModule _feedbackModule;
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly Dispatcher _mainThreadDispatcher;

            public Factory(
                IKiwiEmulatorModule kiwiEmulatorModule,
                IEmulatorGuestDisplayManager guestDisplayManager,
                IEmulatorModule emulatorModule,
                IBackgroundTraceModule backgroundTraceModule,
                IFeedbackModule feedbackModule,
                IBattlestarEnvironment battlestarEnvironment,
                Dispatcher mainThreadDispatcher)
            {
                _kiwiEmulatorModule = kiwiEmulatorModule;
                _guestDisplayManager = guestDisplayManager;
                _emulatorModule = emulatorModule;
                _backgroundTraceModule = backgroundTraceModule;
                _feedbackModule = feedbackModule;
                _battlestarEnvironment = battlestarEnvironment;
                _mainThreadDispatcher = mainThreadDispatcher;
            }

            public EmulatorSurfaceScope Create(
                IRecorderLogger recorderLogger,
                ExperimentFlagSnapshot.Types.Features flags,
                LaunchGamePcsRequest launchGameRequest,
                long monitorHandle,
                Guid appSessionId)
            {
                return new EmulatorSurfaceScope(
                    _kiwiEmulatorModule,
                    _guestDisplayManager,
                    _emulatorModule,
                    _backgroundTraceModule,
                    _feedbackModule,
                    _battlestarEnvironment,
                    _mainThreadDispatcher,
                    recorderLogger,
                    flags,
                    launchGameRequest,
                    monitorHandle,
                    appSessionId);
            }
        }
    }
}
