using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AppSession.EmulatorSurface;

/// <summary>
/// Provides the means for creating a new emulator surface scope and maintains the list of active
/// scopes.
/// Manages lifetime of embedded surface, and manages the message pump that receives signals from
/// guest and host.
/// </summary>
public sealed class EmulatorSurfacesCreator : ScopeHosted, IEmulatorSurfacesCreator
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Emulator, kiwi emulator and system-events sources provide the events forwarded to every
    /// active scope; all of them are required non-null at construction.
    /// </summary>
    private readonly IEmulatorModule _emulatorModule;
    private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
    private readonly ISystemEventsListener _systemEventsListener;
    private readonly EmulatorSurfaceScope.Factory _emulatorSurfaceScopeFactory;

    /// <summary>
    /// Guarded by Lock.On on itself in every access; handler registration follows its count.
    /// </summary>
    private readonly List<EmulatorSurfaceScope> _emulatorSurfaceScopes = new();

    public EmulatorSurfacesCreator(
        IEmulatorModule emulatorModule,
        IKiwiEmulatorModule kiwiEmulatorModule,
        ISystemEventsListener systemEventsListener,
        EmulatorSurfaceScope.Factory emulatorSurfaceScopeFactory)
        : base(null)
    {
        _emulatorModule = Require.NotNull(emulatorModule);
        _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
        _systemEventsListener = Require.NotNull(systemEventsListener);
        _emulatorSurfaceScopeFactory = Require.NotNull(emulatorSurfaceScopeFactory);
    }

    private void RegisterEventHandlers()
    {
        _log.Info($"Registering event handlers");
        _emulatorModule.VolumeSettingChangeRequested += HandleVolumeSettingChanged;
        _emulatorModule.AndroidResolutionChangeRequested += HandleAndroidResolutionChanged;
        _emulatorModule.AppExitRequested += HandleAppExitRequested;
        _kiwiEmulatorModule.WindowModeSetRequested += HandleWindowModeSetRequested;
        _kiwiEmulatorModule.ProcessSidebarUserActionRequested += HandleProcessSidebarUserActionRequested;
        _kiwiEmulatorModule.ToggleSidebarVisibilityRequested += HandleToggleSidebarVisibilityRequested;
        _kiwiEmulatorModule.GuestUseKiwiMouseRequested += HandleGuestUseKiwiMouseRequested;
        _systemEventsListener.LockUnlockScreenObserved += HandleHostScreenLockStateChanged;
    }

    private void UnregisterEventHandlers()
    {
        _log.Info($"Unregistering event handlers");
        _emulatorModule.VolumeSettingChangeRequested -= HandleVolumeSettingChanged;
        _emulatorModule.AndroidResolutionChangeRequested -= HandleAndroidResolutionChanged;
        _emulatorModule.AppExitRequested -= HandleAppExitRequested;
        _kiwiEmulatorModule.WindowModeSetRequested -= HandleWindowModeSetRequested;
        _kiwiEmulatorModule.ProcessSidebarUserActionRequested -= HandleProcessSidebarUserActionRequested;
        _kiwiEmulatorModule.ToggleSidebarVisibilityRequested -= HandleToggleSidebarVisibilityRequested;
        _kiwiEmulatorModule.GuestUseKiwiMouseRequested -= HandleGuestUseKiwiMouseRequested;
        _systemEventsListener.LockUnlockScreenObserved -= HandleHostScreenLockStateChanged;
    }

    /// <summary>
    /// Starts a new scope instance for surface creation and managing its lifetime.
    /// The new scope instance is kept alive until it is invalidated.
    /// There can exist multiple scopes at the same time.
    /// </summary>
    /// <param name="launchGamePcsRequest">Contains information for the next surface creation call.
    /// </param>
    /// <param name="recorderLogger">The enhanced recorder logger.</param>
    /// <param name="appSessionId">The associated app session ID.</param>
    /// <param name="flags">The flags needed for the scope.</param>
    /// <returns>The scoped embedded surface controller instance.</returns>
    Scoped<IEmulatorSurfaceController> IEmulatorSurfacesCreator.CreateEmulatorSurfaceScope(
        LaunchGamePcsRequest launchGamePcsRequest, IRecorderLogger recorderLogger,
        long monitorHandle, Guid appSessionId, ExperimentFlagSnapshot.Types.Features flags)
    {
        // The scope is built outside the lock so factory work never runs while event handlers wait
        // on the scope list.
        EmulatorSurfaceScope scope = _emulatorSurfaceScopeFactory.Create(recorderLogger, flags, launchGamePcsRequest, monitorHandle, appSessionId);

        using (Lock.On(_emulatorSurfaceScopes))
        {
            _emulatorSurfaceScopes.Add(scope);
            // Handlers are attached only when the list goes from empty to one scope, so emulator
            // and host events are never subscribed while no surface exists and are never
            // subscribed twice.
            if (_emulatorSurfaceScopes.Count == 1)
                RegisterEventHandlers();
        }

        // Fire-and-forget: the task lives until the scope is invalidated and then drops it from
        // the list, so invalidation alone is enough to stop event delivery to that scope.
        _ = RemoveScopeOnInvalidationAsync(scope);

        Adopt(scope);
        return scope.AsScopedController;
    }

    private async Task RemoveScopeOnInvalidationAsync(EmulatorSurfaceScope scope)
    {
        try
        {
            // An infinite delay only ends through cancellation, which turns the invalidation token
            // into an awaitable signal; the cancellation exception is the normal exit.
            await Task.Delay(System.Threading.Timeout.InfiniteTimeSpan,
                scope.InvalidationToken);
        }
        catch (OperationCanceledException) { /* Expected path. */ }

        RemoveScopeInternal(scope);
    }

    /// <summary>
    /// Removes the given scope from the list of scopes.
    /// </summary>
    /// <param name="scope">The instance to remove.</param>
    private void RemoveScopeInternal(EmulatorSurfaceScope scope)
    {
        using (Lock.On(_emulatorSurfaceScopes))
        {
            _emulatorSurfaceScopes.Remove(scope);
            // Handlers are detached once the last scope is removed, mirroring the attach in
            // CreateEmulatorSurfaceScope; both run under the same lock so attach and detach cannot
            // interleave.
            if (_emulatorSurfaceScopes.Count == 0)
                UnregisterEventHandlers();
        }
    }

    private void HandleProcessSidebarUserActionRequested(object? sender, ProcessSidebarUserActionArgs e) =>
        ForAllScopesLocked(s => s.HandleProcessSidebarUserActionRequested(e));

    private void HandleVolumeSettingChanged(object? sender, ChangeVolumeSettingArgs e) => 
        ForAllScopesLocked(s => s.HandleVolumeSettingChangeRequested(e));

    private void HandleAndroidResolutionChanged(object? sender, SetAndroidResolutionArgs e) => 
        ForAllScopesLocked(s => s.HandleAndroidResolutionChangeRequested(e));

    private void HandleAppExitRequested(object? sender, AppExitRequestedArgs e) => 
        ForAllScopesLocked(s => s.HandleAppExitRequested(e));

    private void HandleHostScreenLockStateChanged(LockUnlockScreenEvent evt)
    {
        // Android version 14 doesn't support the VIRTUALIZE_AUDIO feature.
        // Android version 15 natively supports the VIRTUALIZE_AUDIO feature,
        // but the game does not explicitly mute its audio on host screen lock state AFAIK.
        // This workaround will mute guest audio on host screen lock,
        // and unmute on host screen unlock.
        if (evt is LockUnlockScreenEvent.Unlocked or LockUnlockScreenEvent.Locked)
        {
            // Locked maps to IsMute true and Unlocked to false; any other lock event sends
            // nothing. PcmCardIndex is set to -1 on every request.
            var request = new SetAudioStateRequest { PcmCardIndex = -1, IsMute = evt == LockUnlockScreenEvent.Locked };
            
            // Each level is checked for being active before the next is fetched, so a controller,
            // ready scope or surface-requests controller that is gone turns the whole call into a
            // no-op.
            IfActive(_emulatorModule.Controller, ec =>
            IfActive(ec.GetEmulatorReadyScope(), ers =>
            IfActive(ers.GetSurfaceRequestsController(), src =>
            {
                // No reason to wait for the response asynchronously, since we're changing setting based off
                // hard evidence that has already happened on the host.
                src.SetAudioStateRequestAsync(request);
            })));
        }
    }

    /// <summary>
    /// Perform an operation if the <paramref name="scope"/> is evaluated as an active scope
    /// by the <see cref="WhenActive{TValue}"/> method of 
    /// the <see cref="ScopeHosted"/> class from which <see cref="EmulatorSurfaceScope"/> is derived.
    /// The <see cref="BlockingCall"/> method then allows to execute an operation 
    /// only if the scope is active at the moment of its execution.
    /// <para>
    /// If the condition is not met, the method performs no action.
    /// </para>
    /// </summary>
    private void IfActive<T>(Scoped<T> scope, Action<T> action)
    {
        // IsActive is checked first so an inactive scope is skipped without calling WhenActive.
        if (scope.IsActive)
            WhenActive(scope).BlockingCall(x => action(x));
    }

    private void HandleWindowModeSetRequested(object? sender, SetWindowModeRequestArgs e) =>
        ForAllScopesLocked(s => s.HandleWindowModeSetRequest(e));

    private void HandleToggleSidebarVisibilityRequested(object? sender, ToggleSidebarVisibilityRequestArgs e) =>
		ForAllScopesLocked(s => s.HandleToggleSidebarVisibilityRequested(e));
        
    private void HandleGuestUseKiwiMouseRequested(object sender, UseKiwiMouseArgs args) =>
		ForAllScopesLocked(s => s.HandleGuestUseKiwiMouseRequested(args));

    /// <summary>
    /// CallerMemberName fills member with the name of the forwarding handler, which is what appears
    /// in the debug log.
    /// </summary>
    private void ForAllScopesLocked(
        Action<EmulatorSurfaceScope> action, [CallerMemberName] string member = "")
    {
        using (Lock.On(_emulatorSurfaceScopes))
        {
            _log.Debug($"ForAllScopesLocked from {member}");
            // Every scope action runs while the list lock is held, so a scope cannot be added or
            // removed mid-loop, but an action that blocks delays creation and removal of all
            // scopes.
            _emulatorSurfaceScopes.ForEach(action);
        }
    }
}
