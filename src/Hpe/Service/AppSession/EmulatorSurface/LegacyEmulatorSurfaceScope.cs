/*
 * Adapts a single, already-running emulator instance to the surface-controller interface for one
 * app session. It handles one guest display and one PCM card. During activation it acquires the
 * emulator, trace, audio and surface-request controllers in order, subscribes to module events,
 * and seeds a shared EmulatorSurfaceState from the modules' current states. While active, two
 * observer loops fold later emulator and Kiwi VM state changes into that same observable. Module
 * events are checked against the fixed guest display, card or host window, then re-raised from
 * this object, and invalidation removes the subscriptions again.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Shared.V1;
using Google.Play.Games.Utils;
using Google.Hpe.Scoping;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.Dialogs;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.KiwiEmulator.Window;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using AndroidDisplayMetadata = Google.Hpe.Service.V1.AndroidDisplayMetadata;
using AndroidDisplaySettings = Google.Hpe.Service.V1.AndroidDisplaySettings;
using AndroidDisplays = Google.Hpe.Service.V1.AndroidDisplays;
using PlayClientServiceState = Google.Hpe.Service.V1.PlayClientServiceState;


namespace Google.Hpe.Service.AppSession.EmulatorSurface;

/// This class wraps an existing emulator instance.
///
/// <para>It is meant to be compatible with the (as of 2023-07-27) documented behavior of communicating with the emulator.
/// However, such "compatibility" is not guaranteed, especially on future versions.
/// The short version: we don't expect client to correctly handle this class on the same but more than 1 monitors.
/// This is evolved, and likely will not behave correctly when being requested from changed state between Full Screen vs Windowed mode, or Resolution change.
/// </para>
public sealed class LegacyEmulatorSurfaceScope : Scope, IEmulatorSurfaceController
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IEmulatorModule _emulatorModule;
    private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
    private readonly IBackgroundTraceModule _backgroundTraceModule;
    private readonly ExperimentFlagSnapshot.Types.Features _flags;
    private readonly Dispatcher _mainThreadDispatcher;
    /// <summary>
    /// Created lazily on the main-thread dispatcher the first time fullscreen is seen, then reused
    /// for every later fullscreen hint.
    /// </summary>
    private OverlayShortcutHintWindow? _overlayShortcutHintWindow;
    private readonly BuiltScopedEntity<IEmulatorSurfaceReadyController> _surfaceReadyControllerScope;
    /// <summary>
    /// These four controllers stay unset until OnActivatingAsync assigns them, so nothing may read
    /// them before activation has finished.
    /// </summary>
    private IEmulatorController _emulatorController = null!;
    private IEmulatorSurfaceRequestsController _emulatorSurfaceRequestsController = null!;
    private IBackgroundTraceController _backgroundTraceController = null!;
    private IAudioControlController _audioControlController = null!;
    /// <summary>
    /// Single mutable state shared by the initial seeding, both observer loops and the ready
    /// controller, and exposed read-only through the explicit interface member.
    /// </summary>
    private readonly MutableProtoObservable<EmulatorSurfaceState> _emulatorSurfaceState = new(new());

    public LegacyEmulatorSurfaceScope(IRecorderLogger recorderLogger,
        IEmulatorModule emulatorModule,
        IKiwiEmulatorModule kiwiEmulatorModule,
        IBackgroundTraceModule backgroundTraceModule,
        ISystemEventsListener systemEventsListener,
        ExperimentFlagSnapshot.Types.Features flags,
        IBattlestarEnvironment battlestarEnvironment,
        Dispatcher mainThreadDispatcher,
        Guid appSessionId) : base(null)
    {
        _emulatorModule = Require.NotNull(emulatorModule);
        _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
        _backgroundTraceModule = Require.NotNull(backgroundTraceModule);
        _flags = Require.NotNull(flags);
        _mainThreadDispatcher = Require.NotNull(mainThreadDispatcher);

        // The lambda captures this rather than the field values, so the controller fields are read
        // when the factory runs, not at construction time; it only sees real controllers if it
        // runs after OnActivatingAsync has assigned them.
        _surfaceReadyControllerScope = WhenActive().BlockingProvide<IEmulatorSurfaceReadyController>(() =>
            new LegacyEmulatorSurfaceReadyController(
                _kiwiEmulatorModule, _emulatorController, Require.NotNull(recorderLogger), _flags, systemEventsListener,
                _emulatorSurfaceRequestsController, _audioControlController, _emulatorSurfaceState, battlestarEnvironment,
                GuestDisplayId, PcmCardIndex, appSessionId, _backgroundTraceController
            ));
    }

    /// <summary>
    /// Teardown is left to the scope lifecycle; this call only logs.
    /// </summary>
    public void Destroy()
    {
        _log.Info($"ignoring {nameof(Destroy)}() for legacy scope.");
    }

    public event EventHandler<SetAndroidResolutionArgs>? AndroidResolutionChangeRequested;
    public event EventHandler<ChangeVolumeSettingArgs>? VolumeSettingChangeRequested;
    public event EventHandler<AppExitRequestedArgs>? AppExitRequested;
    public event EventHandler<ToggleSidebarVisibilityRequestArgs>? ToggleSidebarVisibilityRequested;
    public event EventHandler<UseKiwiMouseArgs>? GuestUseKiwiMouseRequested;

    /// <summary>
    /// Fixed at 0: VerifyGuestDisplayId rejects any other guest display, and sidebar toggles raised
    /// here always target this id.
    /// </summary>
    public int GuestDisplayId => 0;

    /// <summary>
    /// Fixed at 0: HandleVolumeSettingChanged throws for any other card index.
    /// </summary>
    private int PcmCardIndex => 0;

    protected override async Task OnActivatingAsync()
    {
        (_emulatorController, _backgroundTraceController, _) = await AddGuardiansAsync(_emulatorModule.Controller,
            _backgroundTraceModule.Controller, _kiwiEmulatorModule.Controller);
        // The ready scope comes from the emulator controller, so this must follow the first
        // AddGuardiansAsync that sets _emulatorController.
        var emulatorReadyController = await AddGuardiansAsync(_emulatorController.GetEmulatorReadyScope());
        _audioControlController = await AddGuardiansAsync(_kiwiEmulatorModule.RequestController.GetAvailableAudioController());
        // Depends on the ready controller obtained two lines above, so these acquisitions cannot
        // be reordered.
        _emulatorSurfaceRequestsController = await AddGuardiansAsync(emulatorReadyController.GetSurfaceRequestsController());

        // Subscribe.
        _emulatorModule.VolumeSettingChangeRequested += HandleVolumeSettingChanged;
        // Each handler added here has a matching removal in OnInvalidatedAsync; adding a
        // subscription means adding its removal there too.
        _emulatorModule.AndroidResolutionChangeRequested += HandleAndroidResolutionChanged;
        _emulatorModule.AppExitRequested += HandleAppExitRequested;
        _kiwiEmulatorModule.ToggleSidebarVisibilityRequested += HandleToggleSidebarVisibilityRequested;
        _kiwiEmulatorModule.ProcessSidebarUserActionRequested += HandleProcessSidebarUserActionRequested;
        _kiwiEmulatorModule.GuestUseKiwiMouseRequested += HandleGuestUseKiwiMouseRequested;
        // We need to load the initial state from Kiwi manually.

        _emulatorSurfaceState.Mutate(state =>
        {
            // Reads the modules' current states once, because the observer loops started in
            // OnActiveAsync only see later changes.
            InitializeSurfaceState(state);
            // Returning true regardless of what changed makes the mutation count as a change, so
            // the seeded state is always published.
            return true;
        });
    }

    protected override Task OnActiveAsync()
    {
        // Both loops run on InvalidationToken, so each ends when the scope is invalidated.
        return Tasks.WhenAllCompletedOrAnyFaulted(
            ObserveEmulatorStateAsync(InvalidationToken),
            ObserveKiwiEmulatorStateAsync(InvalidationToken)
        );
    }

    protected override Task OnInvalidatedAsync(Task dependentInvalidationTask)
    {
        // Unsubscribe.
        _emulatorModule.VolumeSettingChangeRequested -= HandleVolumeSettingChanged;
        _emulatorModule.AndroidResolutionChangeRequested -= HandleAndroidResolutionChanged;
        _emulatorModule.AppExitRequested -= HandleAppExitRequested;
        _kiwiEmulatorModule.ToggleSidebarVisibilityRequested -= HandleToggleSidebarVisibilityRequested;
        _kiwiEmulatorModule.ProcessSidebarUserActionRequested -= HandleProcessSidebarUserActionRequested;
        _kiwiEmulatorModule.GuestUseKiwiMouseRequested -= HandleGuestUseKiwiMouseRequested;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the same update helpers as the observer loops, so seeding and incremental updates fill
    /// the state identically; null sub-states clear the matching fields.
    /// </summary>
    private void InitializeSurfaceState(EmulatorSurfaceState state)
    {
        var currentEmulatorState = _emulatorModule.ObservableEmulatorState.GetCurrentState();
        var currentKiwiState = _kiwiEmulatorModule.ObservableKiwiEmulatorState.GetCurrentState();

        // We can diff if need be.
        UpdateFromKiwiWindowState(state, currentEmulatorState.WindowState);
        UpdateFromPcsState(state, currentEmulatorState.PcsState);
        UpdateFromKiwiVmState(state, currentKiwiState.KiwiVmState);
    }

    private void HandleVolumeSettingChanged(object? sender, ChangeVolumeSettingArgs args)
    {
        // An exception here is thrown into the module's event invocation, so a non-zero card index
        // fails the raiser instead of being forwarded.
        if (args.PcmCardIndex != PcmCardIndex)
        {
            throw new InvalidOperationException($"event for non-0 pcm card index: {args}");
        }

        VolumeSettingChangeRequested?.Invoke(this, args);
    }

    private void HandleAndroidResolutionChanged(object? sender, SetAndroidResolutionArgs args)
    {
        VerifyGuestDisplayId(args.DisplayId);
        AndroidResolutionChangeRequested?.Invoke(this, args);
    }

    private void HandleAppExitRequested(object? sender, AppExitRequestedArgs args)
    {
        VerifyGuestDisplayId(args.DisplayId);
        AppExitRequested?.Invoke(this, args);
    }

    private void HandleToggleSidebarVisibilityRequested(object? sender, ToggleSidebarVisibilityRequestArgs args)
    {
        // The request carries a raw guest id, so it is wrapped as a Guest source id to reuse the
        // same check.
        VerifyGuestDisplayId(new SurfaceEventArgs.SourceDisplayId.Guest(args.Request.GuestDisplayId));
        ToggleSidebarVisibilityRequested?.Invoke(this, args);
    }

    private void HandleProcessSidebarUserActionRequested(object? sender, ProcessSidebarUserActionArgs args)
    {
        // The host display id is the current window's Hwnd, so an action from a different window
        // throws.
        VerifyHostDisplayId(args.DisplayId);

        if (args.Action.ActionCase == SidebarUserAction.ActionOneofCase.SetSidebarVisibility)
        {
            // Compares against the last published sidebar state; if SidebarState is null, any
            // visibility is compared with null and counts as different.
            if (Equals(args.Action.SetSidebarVisibility, _emulatorSurfaceState.GetCurrentState().SidebarState?.SidebarVisibility))
            {
                _log.Info($"Ignoring {nameof(SidebarUserAction.SetSidebarVisibility)} as the requested sidebar visibility is the same ",
                          $"as the current visibility.");
                return;
            }

            // Only a toggle exists downstream, so a set request is turned into a toggle once the
            // duplicate case above has been filtered out.
            var toggleArg = new ToggleSidebarVisibilityRequestArgs(new ToggleSidebarVisibilityRequest
            {
                GuestDisplayId = GuestDisplayId,
            });
            ToggleSidebarVisibilityRequested?.Invoke(this, toggleArg);
        }
        else
        {
            _log.Debug($"Ignoring SidebarUserAction {args.Action}");
        }
    }

    private void VerifyGuestDisplayId(SurfaceEventArgs.SourceDisplayId displayId)
    {
        // Host-sourced or other ids pass without a check; only guest ids are compared against the
        // fixed display 0.
        if (displayId is not SurfaceEventArgs.SourceDisplayId.Guest guest)
        {
            return;
        }

        // For example, a Guest id of 1 throws, while a Guest id of 0 returns normally.
        if (guest.GuestDisplayId != GuestDisplayId)
        {
            throw new InvalidOperationException($"event for non-0 guest display: {guest}");
        }
    }

    private void VerifyHostDisplayId(SurfaceEventArgs.SourceDisplayId displayId)
    {
        // Mirrors VerifyGuestDisplayId: only Host ids are checked, and anything else passes.
        if (displayId is not SurfaceEventArgs.SourceDisplayId.Host host)
        {
            return;
        }

        // HostDisplayId is 0 when no window is known, so a host event then passes only if its id
        // is also 0.
        if (host.HostDisplayId != _emulatorSurfaceState.GetCurrentState().HostDisplayId)
        {
            throw new InvalidOperationException($"event for invalid host display: {host}");
        }
    }

    private void HandleGuestUseKiwiMouseRequested(object? sender, UseKiwiMouseArgs args)
    {
        VerifyGuestDisplayId(args.DisplayId);
        GuestUseKiwiMouseRequested?.Invoke(this, args);
    }

    private async Task ObserveEmulatorStateAsync(CancellationToken token)
    {
        await foreach (var (_, emulatorState) in _emulatorModule.ObservableEmulatorState.AllChangesAsync(token))
        {
            // Taken before the mutation, so ProcessSurfaceState can compare the old window mode
            // and visibility with the updated ones.
            var oldSurfaceState = _emulatorSurfaceState.GetCurrentState();
            _emulatorSurfaceState.Mutate(s =>
            {
                // The non-short-circuit | makes sure both updaters always run; with || a window
                // change would skip the PCS update.
                var changed = UpdateFromKiwiWindowState(s, emulatorState?.WindowState) |
                              UpdateFromPcsState(s, emulatorState?.PcsState);
                // Runs inside the mutation on the already-updated state, and whether it runs does
                // not depend on changed.
                ProcessSurfaceState(oldSurfaceState, s);
                return changed;
            });
        }
    }

    private void ProcessSurfaceState(EmulatorSurfaceState oldState, EmulatorSurfaceState state)
    {
        // Side effects run only when a window exists, is visible, and its mode or visibility has
        // changed against the previous state.
        var window = state.Window;
        if (window is null)
        {
            return;
        }

        if (!window.IsVisible())
        {
            // Probably minimized to tray.
            return;
        }

        // A mode that is not yet known never counts as a mode change, but any change of visibility
        // does.
        var modeChanged = window.IsModeKnown() && !Equals(oldState.Window?.Mode, window.Mode);
        var visibilityChanged = !Equals(oldState.Window?.Visibility, window.Visibility);
        if (!(modeChanged || visibilityChanged))
        {
            // Ignore any unknown changes.
            return;
        }

        _log.Info($"informing Overlay that legacy surface window mode is {window.Mode} as mode or",
            $"visibility has changed.");
        // Sent before the ready-scope check, so the overlay is told the window mode even while the
        // ready controller is inactive.
        _kiwiEmulatorModule.RequestController.SendWindowSettingsAsync(new WindowSettingsState { WindowMode = window.Mode });


        if (!_surfaceReadyControllerScope.IsActive)
        {
            return;
        }

        _log.Info($"synchronizing volume setting as the legacy surface window mode or visibility has",
            $"changed.");
        // Volume is re-synchronised on every qualifying mode or visibility change, not only when
        // entering fullscreen.
        WhenActive(_surfaceReadyControllerScope).BlockingCall(c => { c.SynchronizeVolumeState(); });

        if (window.Mode == WindowState.Types.Mode.Fullscreen)
        {
            // The hint window is a UI object, so it is created and shown on the main-thread
            // dispatcher; it slides in on the monitor recorded in state.MonitorHandle.
            _mainThreadDispatcher.InvokeAsync(() =>
            {
                _overlayShortcutHintWindow ??= OverlayShortcutHintWindow.Create();
                _overlayShortcutHintWindow.SlideInAndOutFromScreenLeftEdge(new IntPtr(state.MonitorHandle));
            });
        }
    }

    /// <summary>
    /// Each field is copied only when it differs, and the result reports whether any field changed;
    /// a null input clears every field.
    /// </summary>
    private bool UpdateFromKiwiWindowState(EmulatorSurfaceState surfaceState,
        EmulatorWindowState? emulatorWindowState)
    {
        var anyChanges = false;

        var displaySize = emulatorWindowState?.InitGuestDisplaySize;
        if (!Equals(surfaceState.InitGuestDisplaySize, displaySize))
        {
            surfaceState.InitGuestDisplaySize = displaySize;
            anyChanges = true;
        }

        var lastWindowEvent = emulatorWindowState?.LastWindowEvent;
        if (!Equals(surfaceState.LastWindowEvent, lastWindowEvent))
        {
            surfaceState.LastWindowEvent = lastWindowEvent;
            anyChanges = true;
        }

        var recommendedGuestDisplayDensity = emulatorWindowState?.RecommendedGuestDisplayDensity;
        if (!Equals(surfaceState.RecommendedGuestDisplayDensity, recommendedGuestDisplayDensity))
        {
            surfaceState.RecommendedGuestDisplayDensity = recommendedGuestDisplayDensity;
            anyChanges = true;
        }

        var window = emulatorWindowState?.Window;
        if (!Equals(surfaceState.Window, window))
        {
            surfaceState.Window = window;
            // The window's Hwnd doubles as the host display id that VerifyHostDisplayId checks; a
            // null window resets the id to 0.
            surfaceState.HostDisplayId = window?.Hwnd ?? 0;
            // Derived from the window each time it changes; if the monitor lookup yields null, the
            // handle is stored as 0.
            surfaceState.MonitorHandle = (long)(
                MonitorUtils.GetMonitorForWindow(window?.GetHwndAsPtr()) ?? IntPtr.Zero
            );
            surfaceState.WindowHandle = window?.WindowHandle ?? 0;
            anyChanges = true;
        }

        var sidebarState = emulatorWindowState?.SidebarState;
        if (!Equals(surfaceState.SidebarState, sidebarState))
        {
            surfaceState.SidebarState = sidebarState;
            anyChanges = true;
        }

        return anyChanges;
    }

    private bool UpdateFromPcsState(EmulatorSurfaceState surfaceState, PlayClientServiceState? pcsState)
    {
        var anyChanges = false;

        // Anything other than Visible or Hidden, including a null PCS state, maps to Unknown.
        var overlayVisibility = pcsState?.OverlayVisibility switch
        {
            PlayClientServiceState.Types.OverlayVisibility.Visible =>
                AndroidDisplayMetadata.Types.OverlayVisibility.Visible,
            PlayClientServiceState.Types.OverlayVisibility.Hidden =>
                AndroidDisplayMetadata.Types.OverlayVisibility.Hidden,
            _ => AndroidDisplayMetadata.Types.OverlayVisibility.Unknown
        };
        if (!Equals(surfaceState.OverlayVisibility, overlayVisibility))
        {
            surfaceState.OverlayVisibility = overlayVisibility;
            anyChanges = true;
        }

        if (!Equals(surfaceState.OverlayState, pcsState?.OverlayState))
        {
            surfaceState.OverlayState = pcsState?.OverlayState;
            anyChanges = true;
        }

        // Picks the first display with id 0 whose task is flagged foreground; if AndroidDisplays
        // is null or nothing matches, the result is null.
        var foregroundTask = pcsState?.AndroidDisplays?.Displays
            .Where(d => d.AndroidDisplayId == 0 && d.ForegroundTask?.IsForeground == true)
            .Select(d => d.ForegroundTask)
            .FirstOrDefault();
        if (!Equals(surfaceState.ForegroundTask, foregroundTask))
        {
            surfaceState.ForegroundTask = foregroundTask;
            anyChanges = true;
        }

        var guestDisplaySettings = pcsState?.AndroidDisplaySettings;
        if (!Equals(surfaceState.GuestDisplaySettings, guestDisplaySettings))
        {
            surfaceState.GuestDisplaySettings = guestDisplaySettings;
            anyChanges = true;
        }

        return anyChanges;
    }

    private async Task ObserveKiwiEmulatorStateAsync(CancellationToken token)
    {
        // The selector limits the loop to changes of KiwiVmState, and Mutate publishes only when
        // UpdateFromKiwiVmState returns true.
        await foreach (var state in _kiwiEmulatorModule.ObservableKiwiEmulatorState.AllChangesOfAsync(s => s.KiwiVmState, token))
        {
            _emulatorSurfaceState.Mutate(s => UpdateFromKiwiVmState(s, state));
        }
    }

    private static bool UpdateFromKiwiVmState(EmulatorSurfaceState s, KiwiVmState? kiwiState)
    {
        // An input state is built only when Kiwi reports one; otherwise the stored input state is
        // cleared to null.
        var inputState = kiwiState?.InputState is { MouseInputMode: var inputMouseMode }
            ? new EmulatorSurfaceState.Types.InputState { MouseInputMode = inputMouseMode }
            : null;
        // Both fields are checked, so an input state and a display ratio change arriving in the
        // same update are applied together.
        var changed = false;
        if (!Equals(s.InputState, inputState))
        {
            s.InputState = inputState;
            changed = true;
        }

        if (!Equals(s.DisplayRatio, kiwiState?.DisplayRatio))
        {
            // A null Kiwi state still stores the converted Unspecified ratio rather than leaving
            // the field empty.
            s.DisplayRatio = kiwiState?.DisplayRatio.ToSurfaceDisplayRatio() ??
                             KiwiVmState.Types.DisplayRatio.Unspecified.ToSurfaceDisplayRatio();
            changed = true;
        }

        return changed;
    }

    // Using explicit interface implementation so that when this file is cutover, we can cleanly remove this interface.
    IStateObservable<EmulatorSurfaceState> IEmulatorSurfaceController.ObservableEmulatorSurfaceState =>
        _emulatorSurfaceState.AsStateObservable;

    // Using explicit interface implementation so that when this file is cutover, we can cleanly remove this interface.
    Scoped<IEmulatorSurfaceReadyController> IEmulatorSurfaceController.GetSurfaceReadyController()
    {
        // Returns the same scoped entity on every call instead of building a new one.
        return _surfaceReadyControllerScope;
    }

    public Scoped<IEmulatorSurfaceController> GetSurfaceController()
    {
        // This object is offered only while the scope is active.
        return WhenActive().JustProvide<IEmulatorSurfaceController>(this);
    }

    internal Task<bool> TestProcessAllStateChangesAsync()
    {
        // Lets tests wait until every pending state mutation has been processed before they
        // assert.
        return _emulatorSurfaceState.ForTests.WaitUntilIdleAsync();
    }
}
