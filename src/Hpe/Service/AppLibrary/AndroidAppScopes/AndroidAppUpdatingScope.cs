/*
 * Runs one update of an Android app and hands control back to the parent scope when the update
 * ends, whatever the outcome. UpdateAsync checks whether the host is offline or low on disk,
 * closes a running session of the app, and sends an install request through the Android user
 * controller. While the scope is active, it also watches the parent's Android user state for an
 * install session for this package and turns each change into UpdateState on the shared
 * observable. Endings decided here record a ReturnReason before invalidating. OnInvalidated
 * supplies a default reason and passes it to the parent through that same observable.
 */
namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.V1;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils;
using Google.Play.Games.Service.Resources;
using Utils;
using Google.Play.Games.Utils.AutoFactory;
using Utils.Timing;

/// <summary>
/// Model the lifecycle from starting to update an app, being in the process of updating an app, to stopping the update process - no matter the outcome
/// </summary>
public class AndroidAppUpdatingScope : Scope
{
    /// <summary>
    /// Subset of the reasons returned from a completed invalidation.
    /// </summary>
    internal enum ReturnReason
    {
        Unknown = 0,
        SystemIsOffline,
        SystemDiskIsLow,
        AppNotUpdating,
        PhoneskyDropped,
        UpdateFailed,
        UpdateSucceeded,
        ExceptionOccurred,
        /// <summary>
        /// Set only when an emulator stop during the install request maps to MemoryLow.
        /// </summary>
        SystemMemoryLow,
        /// <summary>
        /// Default that OnInvalidated fills in when no reason was recorded before invalidation,
        /// such as when UpdateAsync invalidates after a failed send that set no reason.
        /// </summary>
        ExternallyInvalidated,
        SystemShutdown,
        /// <summary>
        /// Replaces any recorded reason whenever the invalidation reason is AppShutdownReason.
        /// </summary>
        ServiceShutdown,
    }

    /// <summary>
    /// Context for the return
    /// </summary>
    internal record ReturnContext(ReturnReason Reason);

    /// <summary>
    /// Holds the four injected services, so callers pass only the per-update arguments to Create,
    /// which forwards everything in the constructor's parameter order.
    /// </summary>
    public class Factory : IAndroidAppSubscopeFactory.IUpdatingScopeFactory
    {
        private readonly IResolvable<IAppSessionModule> _appSessionModule;
        private readonly IDialogService _dialogService;
        private readonly IAvailableDiskSpaceMonitor _availableDiskSpaceMonitor;
        private readonly IAppLibrarySystemState _appLibrarySystemState;

        public Factory(
            IResolvable<IAppSessionModule> appSessionModule,
            IDialogService dialogService,
            IAvailableDiskSpaceMonitor availableDiskSpaceMonitor,
            IAppLibrarySystemState appLibrarySystemState)
        {
            _appSessionModule = appSessionModule;
            _dialogService = dialogService;
            _availableDiskSpaceMonitor = availableDiskSpaceMonitor;
            _appLibrarySystemState = appLibrarySystemState;
        }

        public AndroidAppUpdatingScope Create(
            MutableProtoObservable<UpdateState> updateStateObservable,
            string packageName,
            bool isSystemApp,
            IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
            IAndroidUserController androidUserController,
            IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent)
        {
            return new AndroidAppUpdatingScope(
                _appSessionModule,
                _dialogService,
                _availableDiskSpaceMonitor,
                _appLibrarySystemState,
                updateStateObservable,
                packageName,
                isSystemApp,
                appLibraryRecorderWrapper,
                androidUserController,
                androidUserStateFromParent);
        }
    }

    /// <summary>
    /// Shared with the parent scope. The install-session changes are committed through it, and the
    /// final ReturnContext is handed back through it.
    /// </summary>
    private readonly MutableProtoObservable<UpdateState> _observable;
    private readonly IAppLibrarySystemState _systemState;
    private readonly bool _isSystemApp;
    private readonly IResolvable<IAppSessionModule> _appSessionModule;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Captured once, from the state at construction time. Later changes to UserRequested do not
    /// affect which metrics event codes are chosen. The failure dialog reads the current value
    /// instead.
    /// </summary>
    private readonly bool _isUserRequested;
    private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;
    private readonly IAvailableDiskSpaceMonitor _availableDiskSpaceMonitor;
    private readonly IAndroidUserController _androidUserController;

    /// <summary>
    /// An observable view of the state of android user communicated to the host via PCS.
    /// This is used to observe the status of install requests made by the library.
    /// </summary>
    private readonly IAsyncObservable<AndroidUsersState.Types.AndroidUser> _androidUserStateFromParent;
    /// <summary>
    /// Used to pick the matching install session, to check incoming update requests, and to find a
    /// running session of the app.
    /// </summary>
    private string PackageName { get; }
    /// <summary>
    /// Null until UpdateInternalAsync has run. It is later substituted into the failure dialog
    /// text.
    /// </summary>
    private string? Title { get; set; }

    /// <summary>
    /// Set by ReturnControlToParent just before Invalidate. A later call overwrites it, and
    /// OnInvalidated keeps it unless the service is shutting down.
    /// </summary>
    private ReturnContext? _returnContext;

    private static readonly Logger _log = Logger.ForEnclosingType();

    [AutoFactory(FactoryBaseType = typeof(IAndroidAppSubscopeFactory.IUpdatingScopeFactory))]
    public AndroidAppUpdatingScope(
        [Injected] IResolvable<IAppSessionModule> appSessionModule,
        [Injected] IDialogService dialogService,
        [Injected] IAvailableDiskSpaceMonitor availableDiskSpaceMonitor,
        [Injected] IAppLibrarySystemState appLibrarySystemState,
        MutableProtoObservable<UpdateState> updateStateObservable,
        string packageName,
        bool isSystemApp,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        IAndroidUserController androidUserController,
        IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent)
        : base($"AndroidAppUpdatingScope({packageName})")
    {
        _observable = updateStateObservable.NotNull();
        _systemState = appLibrarySystemState.NotNull();
        _appSessionModule = appSessionModule.NotNull();
        _dialogService = dialogService.NotNull();
        _androidUserStateFromParent = androidUserStateFromParent.NotNull();
        _appLibraryRecorderWrapper = appLibraryRecorderWrapper.NotNull();
        _availableDiskSpaceMonitor = availableDiskSpaceMonitor.NotNull();
        PackageName = packageName;
        _isSystemApp = isSystemApp;
        // Reads the observable's state immediately, so the observable must already hold the update
        // request when the scope is built.
        _isUserRequested = _observable.GetCurrentState().UserRequested;
        _androidUserController = androidUserController.NotNull();
    }

    /// <summary>
    /// The observation task runs for the scope's active lifetime and ends when InvalidationToken
    /// cancels the enumeration.
    /// </summary>
    protected override Task OnActiveAsync()
    {
        return ObserveAndroidUserAppAsync();
    }

    /// <summary>
    /// Passes the caller's file, member and line into the mutation, so each state change can be
    /// traced to its origin. Whether the change is committed is decided through SetShouldCommit
    /// before the mutator is disposed.
    /// </summary>
    private Mutation GetStateMutator(out UpdateState updateState, [CallerFilePath] string? callerFilePath = null, [CallerMemberName] string? callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0) => _observable.Mutate(out updateState, new(callerFilePath, callerMemberName, callerLineNumber));

    private async Task ObserveAndroidUserAppAsync()
    {
        // The null-conditional chain yields null whenever the user state, the install sessions or
        // a session for PackageName is missing. A null then goes through the "no session" branch
        // of TranslateToLibraryAppAndCommitState.
        var installSessionStateChanges = _androidUserStateFromParent.AllChangesOfAsync<AndroidUsersState.Types.AndroidUser, AndroidInstallSession>(
            state => state?.PcsAndroidUserState?.AndroidInstallSessions?.InstallSessions?.FirstOrDefault(session =>
                session.PackageName == PackageName),
            InvalidationToken);
        await ObserveAppStateChangesAsync(installSessionStateChanges);
    }

    private async Task ObserveAppStateChangesAsync(AsyncStateChangeEnumerable<AndroidInstallSession> stateChanges)
    {
        // Skip the first state, since it's just the initial.
        bool processingInitialStateSkipped = false;
        try
        {
            await foreach (var androidInstallSession in stateChanges)
            {
                // The first element is the state at subscription time, and it is skipped. Only
                // later changes are translated, so a session that is absent at the start does not
                // immediately count as a finished or dropped update.
                if (!processingInitialStateSkipped)
                {
                    processingInitialStateSkipped = true;
                    continue;
                }

                TranslateToLibraryAppAndCommitState(androidInstallSession);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the normal end, reached when invalidation cancels InvalidationToken.
            TraceInfoWithPrefix("Done observing install sessions.");
        }
        catch (Exception ex)
        {
            TraceErrorWithPrefix($"Unexpected exception observing install sessions: {ex:full}");
            // Any other exception, including those thrown by TranslateToLibraryAppAndCommitState
            // for an unknown status or a mismatched package, ends the scope with
            // ExceptionOccurred.
            ReturnControlToParent(ReturnReason.ExceptionOccurred);
        }
    }

    private bool ShouldLogUpdateEvent()
    {
        // False only for a system app whose update was not user requested. That is the one case in
        // which LogUpdateEvent records nothing.
        return _isUserRequested || !_isSystemApp;
    }

    /// <summary>
    /// Runs UpdateInternalAsync only while the scope is active. A true result means the install
    /// request was sent; progress then arrives through the observed install sessions.
    /// </summary>
    internal async Task<bool> UpdateAsync(UpdateGameRequest updateRequest, string title)
    {
        var sendUpdateRequestSuccess = await WhenActive().AsyncReturn<bool>((_) => UpdateInternalAsync(updateRequest, title));
        if (!sendUpdateRequestSuccess)
        {
            _log.Error($"Sending update request failed.");
            // On failure, the scope is torn down, and the caller waits until invalidation
            // completes, so it never sees a half-ended scope.
            Invalidate();
            await WaitForInvalidationAsync();
        }
        return sendUpdateRequestSuccess;
    }

    private async Task<bool> UpdateInternalAsync(UpdateGameRequest updateRequest, string title)
    {
        // A null request yields null here and fails the check for any non-null PackageName.
        Require.True(updateRequest?.PackageName == PackageName);

        // Kept for the failure dialog that TranslateToLibraryAppAndCommitState may show later.
        Title = title;

        TraceInfoWithPrefix($"converting update request to an install request and sending it to the emulator");

        // The offline check runs first. It logs the host state, shows a dialog, records
        // SystemIsOffline and returns false, and UpdateAsync then waits for invalidation.
        if (_systemState.IsOffline())
        {
            TraceWarnWithPrefix($"offline when attempting update; logging retriable failure event");
            LogUpdateHostSystemStateFailure(_systemState.GetHostSystemState());
            AppLibraryDialogHelper.ShowErrorDialog(_dialogService, StringResources.GameUpdateErrorTitle, StringResources.OfflineWarningTitleText);
            ReturnControlToParent(ReturnReason.SystemIsOffline);
            return false;
        }

        // The disk level is read once. Logging DiskFull also makes LogUpdateHostSystemStateFailure
        // attach host disk-space details.
        var availableDiskSpaceLevel = _availableDiskSpaceMonitor.CurrentAvailableDiskSpaceLevel;
        if (availableDiskSpaceLevel.IsLow())
        {
            TraceWarnWithPrefix($"update attempted when low on disk space: {availableDiskSpaceLevel}; logging failure event");
            LogUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState.DiskFull);
            AppLibraryDialogHelper.ShowErrorDialog(_dialogService, StringResources.OutOfDiskUpdateGameWarningTitle, StringResources.OutOfDiskUpdateGameWarningText);
            ReturnControlToParent(ReturnReason.SystemDiskIsLow);
            return false;
        }

        // The running game is closed only once the offline and disk checks have passed, so a
        // refused update leaves it running.
        await ExitAppIfRunningAsync();

        // The controller's account email identifies the account the emulator installs the package
        // for.
        var emulatorRequest = new InstallGameRequest
        {
            AccountEmail = _androidUserController.Email,
            PackageName = this.PackageName,
        };

        try
        {
            // The Android user is made ready before InstallAsync runs, and both steps are bound to
            // the scope being active. If they are cut short by invalidation, control passes to the
            // catch below.
            return await WhenActive(_androidUserController.EnsureAndroidUserReady())
                .AsyncReturn((androidUserReadyController, ct) =>
                    androidUserReadyController.InstallAsync(emulatorRequest, ct));
        }
        catch (ScopeInvalidatedException e)
        {
            // Map emulator stop reasons into library error reasons
            var stoppingReason = e.FindInvalidationReason() is EmulatorStoppingReason emulatorStoppingReason
                ? emulatorStoppingReason.KiwiStoppingReason switch
                {
                    Stopping.Types.StoppingReason.Oom => EmulatorRequestResult.Types.Failure.Types.Reason.MemoryLow,
                    Stopping.Types.StoppingReason.HostDiskspaceLow => EmulatorRequestResult.Types.Failure.Types.Reason.DiskspaceLow,
                    Stopping.Types.StoppingReason.CrosvmDiskError => EmulatorRequestResult.Types.Failure.Types.Reason.CrosvmDiskError,
                    Stopping.Types.StoppingReason.CrosvmDiskspaceLow => EmulatorRequestResult.Types.Failure.Types.Reason.CrosvmDiskspaceLow,
                    Stopping.Types.StoppingReason.Already64Bit => EmulatorRequestResult.Types.Failure.Types.Reason.Already64Bit,
                    Stopping.Types.StoppingReason.VendingFailure => EmulatorRequestResult.Types.Failure.Types.Reason.VendingFailure,
                    Stopping.Types.StoppingReason.ContainerVmExit => EmulatorRequestResult.Types.Failure.Types.Reason.ContainerVmExit,
                    Stopping.Types.StoppingReason.UserAgentNotInstalled => EmulatorRequestResult.Types.Failure.Types.Reason.UserAgentNotInstalled,
                    Stopping.Types.StoppingReason.AccountDataWipe => EmulatorRequestResult.Types.Failure.Types.Reason.AccountDataWipe,
                    _ => EmulatorRequestResult.Types.Failure.Types.Reason.ExceptionOccurredOnEmulatorSide,
                }
                : EmulatorRequestResult.Types.Failure.Types.Reason.EmulatorNotAvailable;
            // An invalidation reason that is not an EmulatorStoppingReason maps to
            // EmulatorNotAvailable, and unlisted emulator reasons map to
            // ExceptionOccurredOnEmulatorSide. Only MemoryLow gets a dialog and its own return
            // reason. For example, HostDiskspaceLow becomes DiskspaceLow and takes the else
            // branch.
            if (stoppingReason == EmulatorRequestResult.Types.Failure.Types.Reason.MemoryLow)
            {
                TraceWarnWithPrefix("update failure: memory low");
                LogUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState.RuntimeOom);
                // The {GAME_TITLE} placeholder in the resource string is replaced with the title
                // passed to this call.
                var memoryText = StringResources.EmulatorCantStartLowMemoryDialogText.Replace("{GAME_TITLE}", title);
                AppLibraryDialogHelper.ShowErrorDialog(_dialogService, StringResources.EmulatorCantStartLowMemoryDialogTitle, memoryText);
                ReturnControlToParent(ReturnReason.SystemMemoryLow);
            }
            else
            {
                TraceWarnWithPrefix($"update failure: {stoppingReason}");
                // Every non-memory reason is recorded under the single EmulatorNotAvailable
                // metric, and no return reason is set. After UpdateAsync invalidates,
                // OnInvalidated reports ExternallyInvalidated.
                LogUpdateFailure(FailureReasonWrapper.Types.FailureReason.EmulatorNotAvailable);
            }
            return false;
        }
    }

    /// <summary>
    /// If the app is running, mark it to be forcibly exited so as to allow for install/update, which requires restart anyways.
    /// Note, we do this here so that we only auto-stop when an install/update is going to succeed.
    /// </summary>
    private async Task ExitAppIfRunningAsync()
    {
        // If the app session module cannot be resolved, no session is closed, and the update goes
        // ahead.
        if (!Modules.TryResolve(_appSessionModule, _appSessionModule, out var appSessionModule))
        {
            return;
        }

        // Falls back to the system user token when there is no controller token, so sessions of
        // the system user are matched.
        AndroidUserToken userToken = _androidUserController?.Token ?? AndroidUsersConstants.SystemUserToken;
        // Only starting or running sessions of this package for this user match. SingleOrDefault
        // throws if more than one session matches, and that exception is raised outside the try in
        // UpdateInternalAsync.
        AppSessionState? appSessionState =
            appSessionModule.ObservableAppSessionModuleState.GetCurrentState().AppSessions()
                            .SingleOrDefault(s => s.IsStartingOrRunning() &&
                                                  s.PackageName == PackageName &&
                                                  s.AndroidUserToken == userToken);

        if (appSessionState != null)
        {
            // Awaited before the install request is built, so the app is asked to exit with
            // ExitedForUpdate before the emulator receives the request.
            await appSessionModule.Controller.ExitAppAsync(
                    appSessionState.PackageName, AppSessionState.Types.Stopping.Types.StoppingReason.ExitedForUpdate);
        }
    }

    /// <summary>
    /// The reason must be stored before Invalidate, because OnInvalidated reads it to build what is
    /// returned to the parent.
    /// </summary>
    private void ReturnControlToParent(ReturnReason returnReason)
    {
        _returnContext = new ReturnContext(returnReason);
        Invalidate();
    }

    protected override void OnInvalidated()
    {
        // Keeps a reason recorded by ReturnControlToParent. Any other path into invalidation
        // reports ExternallyInvalidated.
        _returnContext ??= new ReturnContext(ReturnReason.ExternallyInvalidated);

        var returnControlMode = ReturnControlMode.NormalReturn;
        // A service shutdown overrides any recorded reason and returns with
        // SuspendedStateImportant. A removed account only logs a host-state failure and keeps the
        // recorded reason.
        if (FindInvalidationReason() is AppShutdownReason)
        {
            _returnContext = new ReturnContext(ReturnReason.ServiceShutdown);
            returnControlMode = ReturnControlMode.SuspendedStateImportant;
            _log.Info($"Service is shutting down");
        }
        else if (FindInvalidationReason() is AccountRemovedReason)
        {
            LogUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState.AccountRemoved);
        }

        _log.Info($"OnInvalidated for {PackageName} with return reason {_returnContext.Reason}");
        // The parent receives the mode and the context through the shared observable.
        _observable.ReturnControlToParent(returnControlMode, _returnContext);
    }

    /// <summary>
    /// Called from outside the scope. It records the host state as EmulatorVersionMismatch and ends
    /// the scope with SystemShutdown.
    /// </summary>
    internal void TerminateInFlightUpdateDueToEmulatorShutDown()
    {
        TraceWarnWithPrefix($"Updating scope returning due to emulator shutdown.");
        LogUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState.EmulatorVersionMismatch);
        ReturnControlToParent(ReturnReason.SystemShutdown);
    }

    private void TranslateToLibraryAppAndCommitState(AndroidInstallSession emulatorUpdateSession)
    {
        using var mutator = GetStateMutator(out var updateState);
        // The mutator starts out non-committing, so every branch that ends the scope leaves the
        // observable unchanged when it is disposed. Only the in-progress branch commits.
        mutator.SetShouldCommit(false);

        // Null means the user state has no install session for this package.
        if (emulatorUpdateSession == null)
        {
            // NotUpdating ends the scope with AppNotUpdating, and Updating means the session
            // disappeared mid-update. Requested keeps waiting, because the emulator may not have
            // created the session yet.
            switch (updateState.Status)
            {
                case UpdateState.Types.UpdateStatus.NotUpdating:
                {
                    TraceWarnWithPrefix("No update is in progress or requested.");
                    ReturnControlToParent(ReturnReason.AppNotUpdating);
                    break;
                }
                case UpdateState.Types.UpdateStatus.Updating:
                {
                    TraceWarnWithPrefix("Update was dropped by phonesky");
                    LogUpdateFailure(FailureReasonWrapper.Types.FailureReason.Phoneskydropped);
                    ReturnControlToParent(ReturnReason.PhoneskyDropped);
                    break;
                }
                default:
                    // Throwing inside the using disposes the mutator without committing, and the
                    // observer's catch then ends the scope with ExceptionOccurred.
                    throw new NotImplementedException($"SingleLibraryAppScope: Unrecognized UpdateStatus value: {updateState.Status} at " +
                                $"null update session handling for " + PackageName);
                case UpdateState.Types.UpdateStatus.Requested:
                    break;
            }
        }
        else if (emulatorUpdateSession.IsFinished())
        {
            // A session for another package is treated as an error. Like the throw above, it ends
            // the scope with ExceptionOccurred.
            if (PackageName != emulatorUpdateSession.PackageName)
            {
                throw new Exception("SingleLibraryAppScope: TranslateToLibraryApp " + emulatorUpdateSession.PackageName +
                                    " does not match expected " + PackageName);
            }

            // A success is logged only for non-system apps, and the scope always returns with
            // UpdateSucceeded.
            if (emulatorUpdateSession.Finished.Result == AndroidInstallSession.Types.Finished.Types.Result.Success)
            {
                // Don't log update success for system app updates.
                // The APT will send an ABC event for system app updates, which we wish to report.
                if (!_isSystemApp)
                {
                    LogUpdateSuccess();
                }
                TraceInfoWithPrefix($"Update completed successfully");
                ReturnControlToParent(ReturnReason.UpdateSucceeded);
            }
            // For system apps, we don't want to log the update failure, since APT already logs it with finer detail.
            // And there's no need to show a failure dialog, as we will just retry update later.
            else
            {
                // System apps skip the metric and the dialog, but they still return with
                // UpdateFailed.
                if (!_isSystemApp)
                {
                    TraceWarnWithPrefix($"game update failed with session {emulatorUpdateSession}");
                    LogUpdateFailure(SingleLibraryAppScope.MapFailureReason(emulatorUpdateSession));

                    // Uses UserRequested from the current state, not the value captured at
                    // construction, to decide whether to show the dialog.
                    if (updateState != null && updateState.UserRequested)
                    {
                        AppLibraryDialogHelper.ShowErrorDialog(_dialogService, StringResources.GameUpdateErrorTitle, StringResources.GameUpdateErrorText.Replace("{GAME_TITLE}", Title));
                    }
                }
                ReturnControlToParent(ReturnReason.UpdateFailed);
            }
        }
        else
        {
            // A session that is still running moves the status to Updating and stores the session.
            // Enabling commit makes disposal publish both values to the observable.
            updateState.Status = UpdateState.Types.UpdateStatus.Updating;
            updateState.UpdateSession = emulatorUpdateSession;
            mutator.SetShouldCommit(true);
        }
    }

    /// <summary>
    /// The record callback runs only when ShouldLogUpdateEvent allows it. Otherwise only a trace
    /// line notes the skipped event code.
    /// </summary>
    internal void LogUpdateEvent(BattlestarEventCode eventCode, Action<IAppLibraryRecorderWrapper> record)
    {
        if (ShouldLogUpdateEvent())
        {
            TraceInfoWithPrefix($"recording {eventCode}");
            record(_appLibraryRecorderWrapper);
        }
        else
        {
            TraceInfoWithPrefix($"not recording {eventCode}");
        }
    }

    private void TraceInfoWithPrefix(string message)
    {
        // Every trace is prefixed with the package name, so concurrent updating scopes can be told
        // apart in the log.
        _log.Info($"({PackageName}): {message}");
    }

    private void TraceWarnWithPrefix(string message)
    {
        _log.Warn($"({PackageName}): {message}");
    }

    private void TraceErrorWithPrefix(string message)
    {
        _log.Error($"({PackageName}): {message}");
    }

    /// <summary>
    /// The manual or automatic event code is chosen by the request flag captured at construction.
    /// Both paths still pass the LogUpdateEvent gate, so an automatic failure for a system app
    /// records nothing.
    /// </summary>
    internal void LogUpdateFailure(FailureReasonWrapper.Types.FailureReason reason)
    {
        if (_isUserRequested)
        {
            LogUpdateEvent(BattlestarEventCode.GameManualUpdateFailure,
                appLibraryRecorderWrapper => { appLibraryRecorderWrapper.LogManualGameUpdateFailure(reason, PackageName); });
            return;
        }

        LogUpdateEvent(BattlestarEventCode.GameUpdateFailure,
            appLibraryRecorderWrapper => { appLibraryRecorderWrapper.LogGameUpdateFailure(reason, PackageName); });
    }

    /// <summary>
    /// The same split applies here. The caller in TranslateToLibraryAppAndCommitState already
    /// excludes system apps, so only non-system successes reach this method.
    /// </summary>
    internal void LogUpdateSuccess()
    {
        if (_isUserRequested)
        {
            LogUpdateEvent(BattlestarEventCode.GameManualUpdateSuccess,
                appLibraryRecorderWrapper => { appLibraryRecorderWrapper.LogManualGameUpdateSuccess(PackageName); });
            return;
        }

        LogUpdateEvent(BattlestarEventCode.GameUpdateSuccess,
            appLibraryRecorderWrapper => { appLibraryRecorderWrapper.LogGameUpdateSuccess(PackageName); });
    }

    internal void LogUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState systemState)
    {
        // Disk-space details are fetched only for DiskFull, and every other state gets null. They
        // are fetched before the LogUpdateEvent gate, so the query runs even when nothing is
        // recorded.
        HostDiskSpaceDetails? hostDiskSpaceDetails = systemState == HostSystemStateWrapper.Types.HostSystemState.DiskFull
            ? _availableDiskSpaceMonitor.GetHostDiskSpaceDetails()
            : null;
        if (_isUserRequested)
        {
            LogUpdateEvent(BattlestarEventCode.GameManualUpdateHostSystemStateFailure,
                appLibraryRecorderWrapper =>
                {
                    appLibraryRecorderWrapper.LogManualGameUpdateHostSystemStateFailure(systemState, PackageName,
                                                                                        hostDiskSpaceDetails);
                });
            return;
        }

        LogUpdateEvent(BattlestarEventCode.GameUpdateHostSystemStateFailure,
            appLibraryRecorderWrapper =>
            {
                appLibraryRecorderWrapper.LogGameUpdateHostSystemStateFailure(systemState, PackageName,
                                                                              hostDiskSpaceDetails);
            });
    }
}
