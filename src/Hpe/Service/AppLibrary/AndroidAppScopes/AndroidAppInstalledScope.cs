/*
 * Tracks one installed Android package for one Android user and keeps a LibraryApp proto
 * observable in sync with the emulator's per-user state and its app sessions. When the scope
 * becomes active, two observers run side by side. One compares consecutive Android user states to
 * detect uninstalls, auto-update install sessions and version-code changes. The other records when
 * the app was last launched. Updates are handed to an adopted AndroidAppUpdatingScope, which gets
 * split control over the UpdateState field of the same observable; that child is created under the
 * observable's SyncRoot lock. On invalidation the scope waits for the child, settles a return
 * reason and hands the observable back to its owning parent.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Utils.AutoFactory;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Phenotype;
using static Google.Hpe.Service.AppLibrary.Metrics.UpdateState.Types;

namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes;

public partial class AndroidAppInstalledScope : Scope
{
    /// <summary>
    /// Reason carried in ReturnContext when control goes back to the parent: ReturnControlToParent
    /// passes AppUninstalled or ExceptionOccurred, while OnInvalidatedAsync defaults to
    /// ExternallyInvalidated and switches to ServiceShutdown when the invalidation comes from app
    /// shutdown.
    /// </summary>
    internal enum ReturnReason
    {
        Unknown,
        AppUninstalled,
        /// <summary>
        /// Someone operating outside this scope has invalidated us or our parent. e.g. the operating
        /// system uninstalled this app.
        /// </summary>
        ExternallyInvalidated,
        ExceptionOccurred,
        ServiceShutdown,
        HealthyEmulatorExit
    }

    // EventCode = 1L uses VersionCode to track updates
    private const long VersionBasedUpdateDetection = 1;

    /// <summary>
    /// State shared with the parent; it also provides the SyncRoot lock and the split control
    /// handed to the updating scope.
    /// </summary>
    private readonly MutableProtoObservable<LibraryApp> _observable;
    private readonly IResolvable<IAppSessionModule> _appSessionModule;
    private readonly IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;

    /// <summary>
    /// Adopted child that tracks an update; set in CreateUpdatingScope under SyncRoot and cleared
    /// in OnUpdateScopeReturn.
    /// </summary>
    private IAdopted<AndroidAppUpdatingScope>? _updateScope;

    private readonly ICapturedMouseAccelerationAllowList _capturedMouseAccelerationAllowList;
    private readonly IAndroidUserController _androidUserController;
    private readonly IAsyncObservable<AndroidUsersState.Types.AndroidUser> _androidUserStateFromParent;
    private readonly IAndroidAppSubscopeFactory.IUpdatingScopeFactory _updatingScopeFactory;
    /// <summary>
    /// Set by ReturnControlToParent before it invalidates, so OnInvalidatedAsync keeps that reason
    /// instead of its ExternallyInvalidated default.
    /// </summary>
    private ReturnContext? _returnContext;

    private static readonly Logger _log = Logger.ForEnclosingType();
    // EventCode = 1L uses VersionCode to track updates
    /// <summary>VersionCode of the last app version that we have tracked for successful update scope.</summary>
    private long _lastVersionTrackedForUpdate;

    /// <summary>
    /// Read once from the initial state; every lookup in the Android user state and the app
    /// sessions matches on this value.
    /// </summary>
    private string PackageName { get; }

    [AutoFactory(FactoryBaseType = typeof(IAndroidAppSubscopeFactory.IInstalledScopeFactory))]
    public AndroidAppInstalledScope(
        [Injected] IResolvable<IAppSessionModule> appSessionModule,
        [Injected] ICapturedMouseAccelerationAllowList capturedMouseAccelerationAllowList,

        [Injected] IAndroidAppSubscopeFactory.IUpdatingScopeFactory updatingScopeFactory,
        MutableProtoObservable<LibraryApp> installedAppObservable,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        IAndroidUserController androidUserController,
        IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent,
        IPhenotypeFlagsController phenotypeFlagsController
    )
    {
        _observable = installedAppObservable.NotNull();
        _appSessionModule = appSessionModule.NotNull();
        _phenotypeFlagsController = phenotypeFlagsController.NotNull();
        _appLibraryRecorderWrapper = appLibraryRecorderWrapper.NotNull();
        PackageName = _observable.GetCurrentState().PackageName;

        _capturedMouseAccelerationAllowList = capturedMouseAccelerationAllowList.NotNull();
        _androidUserController = androidUserController.NotNull();
        _androidUserStateFromParent = androidUserStateFromParent.NotNull();
        _updatingScopeFactory = updatingScopeFactory.NotNull();

        // When the incoming state already carries an UpdateState, an updating scope is recreated
        // right away and passed null as its initial state, unlike the two other callers, which
        // build a fresh UpdateState.
        if (GetCurrentState().UpdateState is not null)
        {
            CreateUpdatingScope(null);
        }
    }

    /// <summary>
    /// Checks the UpdateState field rather than _updateScope, so the result follows the shared
    /// state even while the child reference is being cleared.
    /// </summary>
    private bool IsUpdating()
    {
        return GetCurrentState().UpdateState is not null;
    }

    /// <summary>
    /// Both observers run until InvalidationToken cancels them or they stop on uninstall or error;
    /// the returned task completes only when both have ended.
    /// </summary>
    protected override Task OnActiveAsync()
    {
        return Task.WhenAll(
            ObserveAndroidUserAppAsync(),
            ObserveAppSessionModuleStateAsync());
    }

    private LibraryApp GetCurrentState() =>
        _observable.GetCurrentState();

    private Mutation GetStateMutator(out LibraryApp installedApp) =>
        _observable.Mutate(out installedApp);

    /// <summary>
    /// Takes the first install session and the first installed app whose PackageName matches.
    /// isAndroidStateReady is true only once the Apps list exists, so a state that is not yet
    /// populated is not read as an uninstall; a null state yields all nulls and not ready.
    /// </summary>
    private EmulatorAppInfo GetEmulatorAppInfoFromAndroidUserState(AndroidUsersState.Types.AndroidUser state) =>
        new EmulatorAppInfo(
            state
                ?.PcsAndroidUserState?.AndroidInstallSessions?.InstallSessions
                ?.FirstOrDefault(session => session.PackageName == PackageName),
            state
                ?.PcsAndroidUserState?.Apps?.InstalledApps
                ?.FirstOrDefault(app => app.PackageName == PackageName),
            isAndroidStateReady: state?.PcsAndroidUserState?.Apps != null);

    /// <summary>
    /// Observes state changes in the android user PCS. Deals with
    /// uninstalled packages.
    /// </summary>
    private async Task ObserveStatesAsync<T>(
      IAsyncObservable<T> state,
      Func<T, EmulatorAppInfo> fieldSelector)
    {

        try
        {
            // Yields (previous, current) pairs of the selected info. Cancellation through
            // InvalidationToken surfaces as the OperationCanceledException caught below.
            var changes = StandardSubscriptionMethods.AllChangesOfAsync(
                state: state,
                selector: fieldSelector,
                invalidationToken: InvalidationToken
                );

            await foreach ((EmulatorAppInfo? previousAppInfo, EmulatorAppInfo? emulatorAppInfo) in changes)
            {
                // The first emission has no previous value and is skipped, as is any state that is
                // not ready; only later, ready changes are acted on.
                if (previousAppInfo is not null && emulatorAppInfo!.isAndroidStateReady)
                {
                    var appInstallSession = emulatorAppInfo.AppInstallSession;
                    var app = emulatorAppInfo.App;
                    // The state is ready, yet this package is missing from InstalledApps, so it is
                    // treated as uninstalled; break stops observing after control is returned.
                    if (app is null)
                    {
                        _log.Info($"{PackageName} is no longer installed");
                        ReturnControlToParent(ReturnReason.AppUninstalled);
                        break;
                    }

                    // An unfinished install session for a package that is still installed is
                    // treated as an auto-update; the call does nothing if an UpdateState already
                    // exists.
                    if (appInstallSession is not null && !appInstallSession.IsFinished())
                    {
                        EnsureUpdatingScopeExistsForAutoUpdate(appInstallSession);
                    }

                    // EventCode = 1L Check if the parent has new vesion code
                    if (previousAppInfo?.App != null && previousAppInfo.App.VersionCode != app.VersionCode
                        && VersionBasedUpdateDetection == 1
                        && previousAppInfo.App.VersionCode != _lastVersionTrackedForUpdate)
                    {
                        // Example: previous code 10, new code 11, last tracked 0, so success is
                        // logged and 10 is stored. A later change away from 10 is not logged
                        // again, nor is one away from the baseline that CreateUpdatingScope
                        // records.
                        _appLibraryRecorderWrapper.LogGameUpdateSuccess(PackageName, VersionBasedUpdateDetection);
                        _lastVersionTrackedForUpdate = previousAppInfo.App.VersionCode;
                    }
                    // Runs on every ready emission that does not break, even when the app fields
                    // did not change.
                    TranslateToLibraryAppAndCommitState(app);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Done observing emulator app for {PackageName}");
        }
        catch (Exception exception)
        {
            // Any other failure ends observation and invalidates the scope with ExceptionOccurred.
            _log.Error($"Unexpected exception observing emulator app for {PackageName}: {exception:full}");
            ReturnControlToParent(ReturnReason.ExceptionOccurred);
        }
    }

    /// <summary>
    /// Handle the emulator app observer.
    /// Take look at ObserveStatesAsync
    /// </summary>
    private async Task ObserveAndroidUserAppAsync()
    {
        await ObserveStatesAsync(_androidUserStateFromParent, GetEmulatorAppInfoFromAndroidUserState);
    }

    /// <summary>
    /// Handle the app session observer.
    /// </summary>
    private async Task ObserveAppSessionModuleStateAsync()
    {
        try
        {
            // Waits until the app session module reaches the Visible stage before subscribing.
            var bss = await ResolveAsync<IAppSessionModule, Visible>(_appSessionModule, _appSessionModule);

            // Picks this package's session for the current Android user, falling back to the
            // system user token when the controller or its token is null; SingleOrDefault throws
            // on two matches, which lands in the generic catch below.
            var stateChanges = bss.ObservableAppSessionModuleState.AllChangesOfAsync(
                state => state.AppSessions().SingleOrDefault(s => s.PackageName == PackageName && s.AndroidUserToken == (_androidUserController?.Token ?? AndroidUsersConstants.SystemUserToken)),
                InvalidationToken
            );

            await foreach (AppSessionState? appSessionState in stateChanges)
            {
                // Only running sessions update the launch time; null or non-running states are
                // ignored.
                if (appSessionState?.IsRunning() is true)
                {
                    OnAppSessionRunning(appSessionState);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Done observing game sessions for {PackageName}");
        }
        catch (Exception exception)
        {
            _log.Error($"Unexpected exception observing game sessions for {PackageName}: {exception:full}");
            ReturnControlToParent(ReturnReason.ExceptionOccurred);
        }
    }

    private void CreateUpdatingScope(UpdateState initialUpdateState)
    {
        // Callers EnsureUpdatingScopeExistsForAutoUpdate and SendUpdateRequestAsync already hold
        // this same lock when they call in.
        using (_observable.SyncRoot.Lock())
        {
            // A leftover child is invalidated before it is replaced, so two updating scopes never
            // share the UpdateState split.
            if (_updateScope is not null)
            {
                _log.Error($"PLEASE REPORT THIS! Update scope is unexpectedly non-null at the start of the update.",
                    $"Scope is {_updateScope.Scope?.LifeStage}");
                _updateScope.Invalidate(reason: null);
            }

            // Gives the child control of the UpdateState field; OnUpdateScopeReturn runs when the
            // child hands it back.
            var updateStateObservable = _observable.SplitControl(
                selector: installedApp => installedApp.UpdateState,
                splitObservableInitialState: initialUpdateState,
                onReturn: OnUpdateScopeReturn);

            var originalInstalledApp = GetCurrentState();
            // Records the version at update start as the baseline that ObserveStatesAsync compares
            // previous version codes against.
            _lastVersionTrackedForUpdate = originalInstalledApp.VersionCode;

            var updatingScope = _updatingScopeFactory.Create(
                updateStateObservable,
                PackageName,
                originalInstalledApp.IsSystemApp,
                _appLibraryRecorderWrapper,
                _androidUserController,
                _androidUserStateFromParent);
            // Adopting ties the child's lifetime to this scope, so it is invalidated along with
            // it.
            _updateScope = Adopt(updatingScope);
        }
    }
    /// <summary>
    /// Create an updating scope if one does not already exist
    /// </summary>
    private void EnsureUpdatingScopeExistsForAutoUpdate(AndroidInstallSession emulatorUpdateSession)
    {
        using (_observable.SyncRoot.Lock())
        {
            // Tests the UpdateState field, so an update that is already requested or running,
            // whether by the user or automatically, is never overwritten by an auto-update.
            if (IsUpdating())
            {
                _log.Info($"Update tracking is already started for {PackageName}");
                return;
            }
            // Auto-detected update: it starts in Updating, is not user requested, and carries the
            // emulator's install session.
            CreateUpdatingScope(
                initialUpdateState: new UpdateState()
                {
                    UpdateSession = emulatorUpdateSession,
                    Status = UpdateState.Types.UpdateStatus.Updating,
                    UserRequested = false
                });
        }
    }

    private void OnUpdateScopeReturn(object splitContext, object? returnContext)
    {
        // Returns whose context is not the updating scope's ReturnContext are ignored and leave
        // _updateScope set.
        if (returnContext is not AndroidAppUpdatingScope.ReturnContext updateScopeReturnContext)
        {
            return;
        }

        _log.Debug($"Update scope returned with {updateScopeReturnContext.Reason} reason");
        _updateScope = null;
    }

    /// <summary>
    /// Metrics are recorded for user-requested updates or for non-system apps; automatic updates of
    /// system apps are not recorded.
    /// </summary>
    private bool ShouldLogUpdateEvent()
    {
        var currentApp = GetCurrentState();
        return currentApp.HasUpdateRequestedByUser() || !currentApp.IsSystemApp;
    }

    public async Task<bool> LaunchAsync(
      LaunchGameRequest request,
      string title,
      string iconPath,
      bool forceLaunch)
    {
        // Resolves without waiting and returns false if the module is not yet Visible, unlike the
        // session observer, which awaits it.
        if (!Modules.TryResolve<IAppSessionModule, Visible>(_appSessionModule, _appSessionModule, out var bss))
        {
            _log.Warn($"BSS is not at the right life stage to launch games.");
            return false;
        }

        var installedApp = GetCurrentState();
        // The caller's request is filled in place from the current library state.
        request.Title = title;
        request.VersionName = installedApp.VersionName;
        request.VersionCode = installedApp.VersionCode;

        // Looked up by the request's own PackageName together with the version code just copied.
        request.CapturedMouseAcceleration = _capturedMouseAccelerationAllowList.IsCapturedMouseAccelerationOn(
            request.PackageName, request.VersionCode);

        if (_phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableWindowGameIcons)
        {
            request.WindowIconPath = iconPath;
        }

        request.Architecture = (int) installedApp.GetAndroidAbi();
        // Default (zero) values are skipped so the request keeps its own settings for mouse mode
        // and orientation.
        if (installedApp.MouseInputMode != default)
        {
            request.MouseInputMode = installedApp.MouseInputMode;
        }
        if (installedApp.DefaultScreenOrientation != default)
        {
            request.ScreenOrientation = installedApp.DefaultScreenOrientation;
        }
        if (installedApp.AspectRatioLimit != null)
        {
            request.AspectRatioLimit = installedApp?.AspectRatioLimit;
        }
        // The result is whatever the session controller reports for this user and the forceLaunch
        // setting.
        return await bss.Controller.LaunchAsync(request, _androidUserController, forceLaunch);
    }

    public async Task<bool> SendUpdateRequestAsync(UpdateGameRequest request, string title)
    {
        bool requestAccepted = false;

        // The attempt is logged before the code checks whether an update is already in flight, so
        // ignored attempts are counted too.
        LogUpdateEvent(BattlestarEventCode.ClickPlayGameUpdateSentToEmulator,
            (appLibraryRecorderWrapper) =>
            {
                appLibraryRecorderWrapper.LogManualGameUpdateAttempt(PackageName);
            });

        using (_observable.SyncRoot.Lock())
        {
            // Any existing child means the request is ignored; the ignore reason comes from the
            // current UpdateState status.
            if (_updateScope is not null)
            {
                LogIgnoredGameUpdate(PackageName, GetCurrentState().UpdateState?.Status);
            }
            else
            {
                CreateUpdatingScope(
                    initialUpdateState: new UpdateState
                    {
                        Status = UpdateStatus.UpdateRequested,
                        UserRequested = true
                    });
                requestAccepted = true;
            }
        }

        if (!requestAccepted)
        {
            return false;
        }

        // _updateScope is read again outside the lock after being created above;
        // OnUpdateScopeReturn could clear it in between.
        var updatingScope = _updateScope!.Scope;
        try
        {
            // Waits until the child is active, then forwards the request. Any exception, including
            // one from the wait, yields false.
            return await WhenActive(updatingScope).AsyncReturn(
                (CancellationToken cancellationToken) => updatingScope.UpdateAsync(request, title));
        }
        catch (Exception exception)
        {
            _log.Error($"Exception occurred sending update request: {exception:full}");
            return false;
        }
    }

    private void OnAppSessionRunning(AppSessionState appSessionState)
    {
        // The mutation starts as not committing and commits only when the timestamp moves forward:
        // with 1000 stored, a session start of 1500 commits 1500, while 900 commits nothing.
        using var mutation = GetStateMutator(out var installedApp);
        mutation.SetShouldCommit(false);

        if (installedApp.LastLaunchedTimestampMs < appSessionState.StartedTimestampMs)
        {
            installedApp.LastLaunchedTimestampMs = appSessionState.StartedTimestampMs;
            mutation.SetShouldCommit(true);
        }
    }

    private void LogIgnoredGameUpdate(string packageName, UpdateState.Types.UpdateStatus? updateStatus)
    {
        // A null status means no UpdateState exists although a child does, and it is logged with
        // the AppUninstalled reason.
        if (!updateStatus.HasValue)
        {
            LogUpdateEvent(BattlestarEventCode.ClickPlayGameUpdateAlreadyInFlight,
                (appLibraryRecorderWrapper) =>
                {
                    appLibraryRecorderWrapper.LogManualGameUpdateIgnored(
                        UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.AppUninstalled,
                        packageName);
                });
            _log.Warn($"Request to update package ({packageName}) is ignored as is not installed or its",
                $"scope has been invalidated.");
            return;
        }

        // Statuses not listed here produce neither a metric nor a log line.
        switch (updateStatus)
        {
            case UpdateStatus.Unknown:
                LogUpdateEvent(BattlestarEventCode.ClickPlayGameUpdateAlreadyInFlight,
                    (appLibraryRecorderWrapper) =>
                    {
                        appLibraryRecorderWrapper.LogManualGameUpdateIgnored(
                            UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.UnknownStatus,
                            packageName);
                    });
                _log.Info($"Package {packageName} already has unknown update status. Manual update Ignored.");
                break;
            case UpdateStatus.UpdateRequested:
                LogUpdateEvent(BattlestarEventCode.ClickPlayGameUpdateAlreadyInFlight,
                    (appLibraryRecorderWrapper) =>
                    {
                        appLibraryRecorderWrapper.LogManualGameUpdateIgnored(
                            UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.UpdateRequested,
                            packageName);
                    });
                _log.Info($"Package {packageName} already has update requested. Manual update Ignored.");
                break;
            case UpdateStatus.Updating:
                LogUpdateEvent(BattlestarEventCode.ClickPlayGameUpdateAlreadyInFlight,
                    (appLibraryRecorderWrapper) =>
                    {
                        appLibraryRecorderWrapper.LogManualGameUpdateIgnored(
                            UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.AlreadyUpdating,
                            packageName);
                    });
                _log.Info($"Package {packageName} is already updating. Manual update Ignored.");
                break;
        }
    }

    private void ReturnControlToParent(ReturnReason returnReason)
    {
        _log.Info($"ReturnControlToParent for {PackageName} with return reason {returnReason}");
        // The reason must be stored before Invalidate, which triggers OnInvalidatedAsync.
        _returnContext = new ReturnContext(returnReason);
        Invalidate(null);
    }

    protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
    {
        // Keeps a reason set by ReturnControlToParent; otherwise the invalidation came from
        // outside this scope.
        _returnContext ??= new ReturnContext(ReturnReason.ExternallyInvalidated);

        // The child must finish with its UpdateState split before the whole observable is returned
        // to the parent.
        if (_updateScope is not null)
        {
            // wait for update scope to finish before doing anything else
            await _updateScope.Scope.WaitForInvalidationAsync();
        }

        // Shutdown overrides any earlier reason, including AppUninstalled or ExceptionOccurred.
        if (FindInvalidationReason() is AppShutdownReason)
        {
            _returnContext = new ReturnContext(ReturnReason.ServiceShutdown);
            _log.Info($"Service is shutting down");
        }

        _log.Info($"OnInvalidated for {PackageName} with return reason {_returnContext.Reason}");
        // Hands the LibraryApp observable back to the owning parent scope together with the final
        // reason.
        _observable.ReturnControlToParent(
            controlReturnMode: ReturnControlMode.OwningParentScope,
            context: _returnContext);
    }

    /// <summary>When emulator is shutdown, then we just terminate the update state.</summary>
    internal void TerminateInFlightUpdateDueToEmulatorShutDown()
    {
      // Does nothing when no updating scope exists.
      _updateScope?.Scope.TerminateInFlightUpdateDueToEmulatorShutDown();
    }

    private void TranslateToLibraryAppAndCommitState(V1.App emulatorApp)
    {

        using var mutation = _observable.Mutate(out var installedApp);

        // Both timestamps are captured before Apply, which copies fields from the emulator app and
        // may overwrite them.
        var lastLaunchedTimestampMs = installedApp.LastLaunchedTimestampMs;
        var installedTimestampMs = installedApp.InstalledTimestampMs;

        installedApp.Apply(emulatorApp);

        // A positive stored value wins. For example, a stored last launch of 1500 is kept whatever
        // Apply set, while a stored 0 leaves Apply's value in place.
        if (lastLaunchedTimestampMs > 0)
        {
            installedApp.LastLaunchedTimestampMs = lastLaunchedTimestampMs;
        }

        if (installedTimestampMs > 0)
        {
            installedApp.InstalledTimestampMs = installedTimestampMs;
        }
    }

    /// <summary>
    /// Logs the update event.
    /// UpdateScope takes over the install after Play Game clicked.
    /// </summary>
    internal void LogUpdateEvent(BattlestarEventCode eventCode,
        Action<IAppLibraryRecorderWrapper> record)
    {
        // ShouldLogUpdateEvent gates every update metric; a trace line is written either way.
        if (ShouldLogUpdateEvent())
        {
            TraceWithPrefix($"recording {eventCode}");
            record(_appLibraryRecorderWrapper);
        }
        else
        {
            TraceWithPrefix($"not recording {eventCode}");
        }
    }

    private void TraceWithPrefix(string message)
    {
        _log.Info($"({PackageName}): {message}");
    }
    internal void LogUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState systemState)
    {
        // Chooses the manual or the automatic event code and recorder method depending on whether
        // the user requested the update.
        if (GetCurrentState().HasUpdateRequestedByUser())
        {
            LogUpdateEvent(BattlestarEventCode.ClickPlayManualGameUpdateHostSystemStateFailure,
                (appLibraryRecorderWrapper) =>
                {
                    appLibraryRecorderWrapper.LogManualGameUpdateHostSystemStateFailure(systemState, PackageName);
                });
        }
        else
        {
            LogUpdateEvent(BattlestarEventCode.ClickPlayGameUpdateHostSystemStateFailure,
    (appLibraryRecorderWrapper) =>
    {
        appLibraryRecorderWrapper.LogGameUpdateHostSystemStateFailure(systemState, PackageName);
    });
        }
    }

    /// <summary>
    /// Passed as the context when the observable is handed back in OnInvalidatedAsync.
    /// </summary>
    internal record ReturnContext(
        ReturnReason Reason);

    /// <summary>
    /// Snapshot of one package in one Android user state; isAndroidStateReady separates a missing
    /// app from a state that is not yet loaded.
    /// </summary>
    private record EmulatorAppInfo(AndroidInstallSession? AppInstallSession, V1.App? App, bool isAndroidStateReady);

    /// <summary>
    /// Hand-written factory: it holds the injected dependencies and forwards the per-instance
    /// arguments to the constructor in its parameter order.
    /// </summary>
    public class Factory : IAndroidAppSubscopeFactory.IInstalledScopeFactory
    {
        private readonly IResolvable<IAppSessionModule> _appSessionModule;
        private readonly ICapturedMouseAccelerationAllowList _capturedMouseAccelerationAllowList;
        private readonly IAndroidAppSubscopeFactory.IUpdatingScopeFactory _updatingScopeFactory;

        public Factory(
            IResolvable<IAppSessionModule> appSessionModule,
            ICapturedMouseAccelerationAllowList capturedMouseAccelerationAllowList,
            IAndroidAppSubscopeFactory.IUpdatingScopeFactory updatingScopeFactory)
        {
            _appSessionModule = appSessionModule;
            _capturedMouseAccelerationAllowList = capturedMouseAccelerationAllowList;
            _updatingScopeFactory = updatingScopeFactory;
        }

        public AndroidAppInstalledScope Create(
            MutableProtoObservable<LibraryApp> installedAppObservable,
            IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
            IAndroidUserController androidUserController,
            IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent,
            IPhenotypeFlagsController phenotypeFlagsController)
        {
            return new AndroidAppInstalledScope(
                _appSessionModule,
                _capturedMouseAccelerationAllowList,
                _updatingScopeFactory,
                installedAppObservable,
                appLibraryRecorderWrapper,
                androidUserController,
                androidUserStateFromParent,
                phenotypeFlagsController);
        }
    }
}
