/*
 * Tracks one package's Android install attempt from request to outcome. It accepts install and
 * cancel requests, sends them through the Android user controller, and watches the parent's
 * Android user state for this package's install session and installed app. Shared state lives in a
 * mutable observable UserInitiatedInstall whose Status moves among RequestedForInstall,
 * Installing, Canceling, Canceled, Failed and Installed, alongside private fields such as the
 * pending request ID and the attempt GUID. Session events drive most transitions; failures go
 * through a retrier that either resends the request in the background or schedules
 * FinalizeInstallFailure. On invalidation the scope settles the user interaction and hands a
 * ReturnContext back to the parent.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Interaction;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes;

/// <summary>
/// Receives an android install attempt and handles anything related to the request including:
///
/// Observing the install session to track progress
/// Error handling
/// Cancellation requests to the controller
/// Telemetry logging for everything above.
///
/// When it is done, this scope returns control to its parent via ReturnControlToParent().
/// </summary>
[SuppressMessage("ReSharper", "RedundantBoolCompare", Justification = "Using !enum.IsX() paradigm to detect the default case better which makes me anxious.")]
public class AndroidAppInstallingScope : Scope
{
    /// <summary>
    /// Why the scope handed control back. The path that calls Invalidate sets it into
    /// _returnContext first; when no path did, OnInvalidated falls back to ExternallyInvalidated.
    /// </summary>
    internal enum ReturnReason
    {
        Unknown,
        AppInstalled,
        InstallCancelled,
        ExternallyInvalidated,
        ExceptionOccurred,
        ServiceShutdown,
        UnhealthyEmulatorExit
    }

    /// <summary>
    /// Handed to the parent by ReturnControlToParent in OnInvalidated. InstalledApp is filled only
    /// on the AppInstalled path of the session observer; every other path leaves it null.
    /// </summary>
    internal record ReturnContext(LibraryApp? InstalledApp = null, ReturnReason Reason = ReturnReason.Unknown);

    /// <summary>
    /// A failure result with reason MultiGame. CancelAsync substitutes it when the scope is
    /// invalidated while the cancel is being sent, so that case runs through the same failed-cancel
    /// branch as an emulator error.
    /// </summary>
    private static readonly EmulatorRequestResult _blockedEmulatorResult =
        new EmulatorRequestResult
        {
            Failure = new EmulatorRequestResult.Types.Failure { Reason = EmulatorRequestResult.Types.Failure.Types.Reason.MultiGame }
        };

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// The one package this scope follows. Sessions and installed apps for other packages are
    /// filtered out by it, and a session with a different name makes HandleInstallingApp and
    /// FinalizeInstallFailure throw.
    /// </summary>
    private string PackageName { get; }

    /// <summary>
    /// Shared install state. Its SyncRoot is the lock that CancelAsync, HandleInstallingApp and the
    /// send-time state check take around their read-decide-write steps.
    /// </summary>
    private readonly MutableProtoObservable<UserInitiatedInstall> _observable;
    /// <summary>
    /// Told about each new distinct session event, and about a retriable timeout, so that it counts
    /// as install activity.
    /// </summary>
    private readonly IAppInstallationPulseMonitor _appInstallationPulseMonitor;
    private readonly IAppLibrarySystemState _systemState;
    private readonly IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Calls FinalizeInstallFailure with the failed session after the delay given to
    /// RescheduleEvent. OnInvalidated unschedules it so that no failure is committed after the
    /// scope ends.
    /// </summary>
    private readonly IEventScheduler<AndroidInstallSession> _finalizeInstallFailureScheduler;
    private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;
    private readonly IAvailableDiskSpaceMonitor _availableDiskSpaceMonitor;
    /// <summary>
    /// Maps a failure reason to CanRetry, DelayRetry, Never or ExhaustedRetry. Its retry count is
    /// cleared after an install succeeds, after enough healthy progress, and after a failure is
    /// finalized. It shares the attempt GUID through ResetGuid.
    /// </summary>
    private readonly LibraryAppInstallRetrier _retrier;
    private readonly IAndroidUserController _androidUserController;
    private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
    /// <summary>
    /// The parent's Android user state. The install session and installed app for PackageName are
    /// read from it.
    /// </summary>
    private readonly IAsyncObservable<AndroidUsersState.Types.AndroidUser?> _androidUserStateFromParent;
    private readonly IUserInteractionModule _userInteractionModule;
    /// <summary>
    /// A new calculator is created for each accepted request and each restart after a failure, so
    /// byte counts from an earlier attempt do not skew the speed or ETA.
    /// </summary>
    private readonly IDownloadSpeedCalculator.IFactory _speedCalculatorFactory;

    /// <summary>
    /// Gates the one-time reattempt after observing ends. Only the first successful CompareAndSet
    /// from false to true lets it run.
    /// </summary>
    private AtomicBoolean _isInitialRun;
    /// <summary>
    /// Counts session events that differ from the stored session since the last accepted request.
    /// It is reset in PrepareToSendInstallRequest and compared with
    /// _minUniqueSessionEventsToBeConsideredHealthy.
    /// </summary>
    private AtomicInteger _numUniqueSessionEventsPerInstallRequest;

    /// <summary>
    /// Set by whichever path invalidates the scope, before it calls Invalidate. It is read only in
    /// OnInvalidated.
    /// </summary>
    private ReturnContext? _returnContext;
    /// <summary>
    /// Turns finished and total byte counts into speed and ETA. It is replaced on every restart, so
    /// it only ever sees one attempt's progress.
    /// </summary>
    private IDownloadSpeedCalculator _speedCalculator;

    /// <summary>
    /// Set to 7 in the constructor. The seventh distinct session event after a request clears the
    /// retry count, and so does each event after it.
    /// </summary>
    private readonly int _minUniqueSessionEventsToBeConsideredHealthy;

    // Timestamp of the last failed session that was handled, so an identical failure event is not processed twice.
    private long _handledFailedInstallSessionId = -1;

    /// <summary>
    /// The attempt ID attached to every telemetry call and to TraceWithPrefixAndGuid. AssignNewGuid
    /// replaces it after each terminal success, cancel or failure log.
    /// </summary>
    private string _guid;

    /// <summary>
    /// Set on every session event: the progress percentage while the queue status is Downloading (0
    /// when the event carries none), otherwise null. LogCancelInstallAttempt reports null as -1.
    /// </summary>
    private int? _downloadPercentage = null;
    /// <summary>
    /// Makes each queue status get logged only when it changes. It is reset to InstallQueueUnknown
    /// on a new request or a restart, so the first status after that is logged again.
    /// </summary>
    private AndroidInstallSession.Types.InstallQueueStatus _lastInstallQueueStatusLogged;

    // If not Guid.Empty, the latest install request has not been fully processed to an unfinished install session.
    private Guid _pendingInstallRequestId = Guid.Empty;

    /// <summary>
    /// When set, CancelAsync waits for this result before deciding whether a cancel has to be sent.
    /// PrepareToSendInstallRequest clears it for each accepted request.
    /// </summary>
    private Task<EmulatorRequestResult>? _emulatorInstallRequestTask;

    /// <summary>
    /// The install call to the ready Android user. It is stored under the SyncRoot lock, so
    /// CancelAsync either sees it and waits for it, or sees the request still unsent.
    /// </summary>
    private Task<bool>? _userInstallRequestTask;

    /// <summary>
    /// The user interaction opened by ReportUserInitiatedInstall. OnInvalidated completes or fails
    /// it, and a newer user request fails it as Abandoned.
    /// </summary>
    private Guid? _interactionId;
    /// <summary>
    /// The last failure reason recorded by the failure loggers or by the data wipe path.
    /// OnInvalidated fails the interaction with it when the app was not installed.
    /// </summary>
    private InteractionFailureReason? _interactionFailureReason;

    /// <summary>
    /// Stores the injected services and the per-package arguments. It then creates the first speed
    /// calculator and attempt GUID, and a retrier bound to that GUID.
    /// </summary>
    [AutoFactory(FactoryBaseType = typeof(IAndroidAppSubscopeFactory.IInstallingScopeFactory))]
    public AndroidAppInstallingScope(
        [Injected] IDialogService dialogService,
        [Injected] IEventSchedulerFactory eventSchedulerFactory,
        [Injected] IAvailableDiskSpaceMonitor availableDiskSpaceMonitor,
        [Injected] AndroidGameLibraryUtils androidGameLibraryUtils,
        [Injected] IAppLibrarySystemState appLibrarySystemState,
        [Injected] IUserInteractionModule userInteractionModule,
        [Injected] IDownloadSpeedCalculator.IFactory speedCalculatorFactory,
        string packageName,
        MutableProtoObservable<UserInitiatedInstall> installingObservable,
        IAppInstallationPulseMonitor appInstallationPulseMonitor,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        IAndroidUserController androidUserController,
        IAsyncObservable<AndroidUsersState.Types.AndroidUser?> androidUserStateFromParent,
        IPhenotypeFlagsController phenotypeFlagsController)
    {
        _observable = Require.NotNull(installingObservable);
        _appInstallationPulseMonitor = Require.NotNull(appInstallationPulseMonitor);
        _systemState = Require.NotNull(appLibrarySystemState);
        _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
        _dialogService = Require.NotNull(dialogService);
        // The scheduler's callback is FinalizeInstallFailure, so each scheduled event later
        // commits the failure for the session passed along with it.
        _finalizeInstallFailureScheduler = Require.NotNull(eventSchedulerFactory.Create<AndroidInstallSession>(FinalizeInstallFailure));
        _appLibraryRecorderWrapper = Require.NotNull(appLibraryRecorderWrapper);
        _availableDiskSpaceMonitor = Require.NotNull(availableDiskSpaceMonitor);
        _androidUserStateFromParent = Require.NotNull(androidUserStateFromParent);
        _userInteractionModule = Require.NotNull(userInteractionModule);
        _speedCalculatorFactory = Require.NotNull(speedCalculatorFactory);
        _speedCalculator = _speedCalculatorFactory.Create();

        _minUniqueSessionEventsToBeConsideredHealthy = 7;

        _guid = Guid.NewGuid().ToString();
        PackageName = packageName;

        // Created after _guid is set so the retrier starts with the same attempt ID. AssignNewGuid
        // keeps the two in step afterwards.
        _retrier = new LibraryAppInstallRetrier(_guid, PackageName, phenotypeFlagsController);

        _androidUserController = Require.NotNull(androidUserController);
        _androidGameLibraryUtils = Require.NotNull(androidGameLibraryUtils);
    }

    /// <summary>
    /// Starts watching session changes without awaiting them, so activation completes while
    /// observing continues until the app is installed, the token is cancelled or an exception ends
    /// it.
    /// </summary>
    protected override Task OnActivatingAsync()
    {
        // An install that is already running when this scope activates is logged as a reattempt.
        if (GetCurrentState().Status == UserInitiatedInstall.Types.Status.Installing)
        {
            LogInstallAttempt(request: null, AttemptEventSourceWrapper.Types.AttemptEventSource.Reattempt);
        }

        // The returned task is deliberately not awaited; its own catch blocks handle cancellation
        // and errors.
        ObserveAndroidUserInstallSessionAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A snapshot read with no lock. Decisions that must not race with other writers read the state
    /// inside GetStateMutator or under SyncRoot instead.
    /// </summary>
    private UserInitiatedInstall GetCurrentState()
    {
        return _observable.GetCurrentState();
    }

    /// <summary>
    /// Callers change the out-parameter inside a using block. The code calls SetShouldCommit(false)
    /// first when it may leave the state unchanged, and SetShouldCommit(true) once it decides to
    /// write. The caller attributes are passed to the lock for diagnostics.
    /// </summary>
    private Mutation GetStateMutator(out UserInitiatedInstall userInitiatedInstall, [CallerFilePath] string? callerFilePath = null, [CallerMemberName] string? callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        return _observable.Mutate(out userInitiatedInstall, new Lock.CallerInfo(callerFilePath, callerMemberName, callerLineNumber));
    }

    /// <summary>
    /// Derived from the stored request, and null while no request is stored. Every telemetry call
    /// attaches it.
    /// </summary>
    private AppInstallDetails.Types.AcquisitionState? AcquisitionState => GetCurrentState().Request?.DeriveAcquisitionState();

    /// <summary>
    /// Public entry for install requests. It is never forced, so a request arriving while one is
    /// pending, installing or installed is logged as ignored and returns false.
    /// </summary>
    public async Task<bool> InstallAsync(InstallGameRequest request, AttemptEventSourceWrapper.Types.AttemptEventSource attemptSource)
    {
        return await SendInstallRequestInternalAsync(request, attemptSource, forceInstallAttempt: false);
    }

    /// <summary>
    /// Works in two phases: a synchronous decision in PrepareToSendInstallRequest, then an
    /// asynchronous send that only runs while the scope is active. A rejection returns false, and
    /// so does any exception during the send.
    /// </summary>
    private async Task<bool> SendInstallRequestInternalAsync(InstallGameRequest request, AttemptEventSourceWrapper.Types.AttemptEventSource attemptSource, bool forceInstallAttempt = false)
    {
        if (!PrepareToSendInstallRequest(request, attemptSource, forceInstallAttempt, out var pendingRequestId)) return false;

        try
        {
            return await WhenActive()
                .AsyncReturn(_ => SendInstallRequestToEmulatorAsync(request, pendingRequestId));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decides whether a request proceeds. On acceptance it publishes RequestedForInstall, stores a
    /// copy of the request, resets per-request counters and returns a fresh pending ID. For
    /// example, status Failed jumps to the accepting branch and returns true, while Installing
    /// without force is logged as ignored and returns false.
    /// </summary>
    private bool PrepareToSendInstallRequest(InstallGameRequest request, AttemptEventSourceWrapper.Types.AttemptEventSource attemptSource, bool forceInstallAttempt, out Guid pendingRequestId)
    {
        // Stays Guid.Empty on the early null-request rejection.
        pendingRequestId = default;

        if (request == null)
        {
            _log.Warn($"Install request received for {PackageName}, but request parameter is null");
            return false;
        }

        bool ignoreRequest;
        using (var mutation = GetStateMutator(out var userInitiatedInstall))
        {
            // Nothing is published unless a branch below accepts the request and switches the
            // mutation to commit.
            mutation.SetShouldCommit(false);

            _log.Info(
                $"Install request received while install status is",
                $"{userInitiatedInstall.Status} for package {PackageName}."
            );

            // Stays true on every accepted path except the Canceling case. While it is true, the
            // accepted request is logged as a new attempt at the end of the switch.
            ignoreRequest = true;
            switch (userInitiatedInstall.Status)
            {
                // Status is canceling, proceed without logging another install attempt.
                case UserInitiatedInstall.Types.Status.Canceling:
                    ignoreRequest = false;
                    goto case UserInitiatedInstall.Types.Status.RequestedForInstall;

                // Status is failed, and the install is retried.
                case UserInitiatedInstall.Types.Status.Failed:
                    _log.Info($"Retrying install for package {PackageName}.");
                    goto case UserInitiatedInstall.Types.Status.RequestedForInstall;

                // Status is canceled, and user manually triggered an install.
                case UserInitiatedInstall.Types.Status.Canceled:
                    _log.Info($"Install the previously canceled package {PackageName}.");
                    goto case UserInitiatedInstall.Types.Status.RequestedForInstall;

                // Any other status is only handled when the install attempt is forced.
                default:
                    // StartInstallRequestNoAwait can pass forceAttempt, which lets, for example,
                    // an Installing or Installed status be overwritten with a new request.
                    if (forceInstallAttempt)
                    {
                        goto case UserInitiatedInstall.Types.Status.RequestedForInstall;
                    }

                    LogInstallAttemptIgnoredWithUnexpectedState();
                    return false;

                // The shared accepting branch. Every accepted status jumps here with goto case, so
                // the checks and resets below run for all of them.
                case UserInitiatedInstall.Types.Status.RequestedForInstall:
                    // Generate new request ID, it is checked again before the request is sent.
                    pendingRequestId = Guid.NewGuid();

                    // Only a state that is itself RequestedForInstall, with an unsent pending ID,
                    // blocks a second request. StartInstallRequestNoAwait and
                    // RetryInstallRequestAsync set that status with Guid.Empty first, so their
                    // follow-up request passes this check.
                    if (userInitiatedInstall.Status == UserInitiatedInstall.Types.Status.RequestedForInstall &&
                        _pendingInstallRequestId != Guid.Empty &&
                        !forceInstallAttempt)
                    {
                        // A request is already pending.
                        LogInstallAttemptIgnoredWithUnexpectedState();
                        return false;
                    }

                    // We have decided to proceed with this installation. Erase any installing/canceling state.
                    _emulatorInstallRequestTask = null;
                    _userInstallRequestTask = null;

                    // reset download speed calculator.
                    _speedCalculator = _speedCalculatorFactory.Create();

                    // Set request ID so we can spot it when the request is sent.
                    _pendingInstallRequestId = pendingRequestId;

                    // From here on the mutation commits.
                    // CheckStateAndSendInstallRequestToUserControllerAsync later requires exactly
                    // this status together with the pending ID.
                    userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.RequestedForInstall;
                    mutation.SetShouldCommit(true);

                    // A user-initiated request starts with a fresh install session and a new user interaction.
                    if (attemptSource == AttemptEventSourceWrapper.Types.AttemptEventSource.User)
                    {
                        // Clearing the stored session makes the next session event compare as new,
                        // so it is counted and stored.
                        userInitiatedInstall.AndroidInstallSession = null;

                        // Fails any interaction still open as Abandoned and starts a new one for
                        // this request.
                        ReportUserInitiatedInstall(request);
                    }

                    // Per-request resets: queue status logging starts over, the healthy-progress
                    // counter restarts at zero, and a pending reattempt flag is dropped.
                    _lastInstallQueueStatusLogged = AndroidInstallSession.Types.InstallQueueStatus.InstallQueueUnknown;
                    _numUniqueSessionEventsPerInstallRequest = default;
                    userInitiatedInstall.NeedsRetry = false;
                    // A copy is stored, so later edits to the caller's object do not reach the
                    // shared state. Retries, telemetry and the Quiet and DebugRequest checks all
                    // read this copy.
                    userInitiatedInstall.Request = request.Clone();

                    // Skipped only when resuming from Canceling, where an attempt was already
                    // logged for this install.
                    if (ignoreRequest) LogInstallAttempt(request, attemptSource);
                    return true;
            }
        }
    }

    // This method processes changes when they may happen in either the emulator OR the user controller. This ensures
    // the behavior is consistent for either scenario.
    private async Task ObserveAndroidUserInstallSessionAsync()
    {
        // Projects each Android user state onto this package's install session, installed app and
        // a flag for a missing user state. The token stops the enumeration when the scope is
        // invalidated.
        var stateChanges = _androidUserStateFromParent.AllChangesOfAsync(
            (AndroidUsersState.Types.AndroidUser? state) =>
            {
                // Takes the first session for the package. It is null when any link of the chain
                // is null or no session matches.
                var session = state
                    ?.PcsAndroidUserState
                    ?.AndroidInstallSessions
                    ?.InstallSessions
                    ?.FirstOrDefault(s => s.PackageName == PackageName);

                var app = state
                    ?.PcsAndroidUserState
                    ?.Apps
                    ?.InstalledApps
                    ?.FirstOrDefault(a => a.PackageName == PackageName);

                // Tells "no user state at all" apart from "no session for this package"; both give
                // a null session, but only the second is acted on.
                bool isPcsAndroidUserStateNull = state?.PcsAndroidUserState == null;

                // record to store relevant emulator-based states to check for a change in one action.
                return new EmulatorAppInfo(session, app, isPcsAndroidUserStateNull);
            },
            InvalidationToken);

        // Returns when the app is seen installed, when the token cancels enumeration, or after an
        // unexpected exception.
        await ObserveAppStateChangesAsync(stateChanges);

        // Only done once, after observing ends for the first time.
        if (!_isInitialRun.CompareAndSet(false, true)) return;
        // Runs only while the scope is still active.
        await WhenActive().AsyncCall(_ =>
        {
            // Re-attempt any in-flight install attempts that need a retry.
            ReattemptInFlightInstallAttempts(AttemptEventSourceWrapper.Types.AttemptEventSource.Launch);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The first value from the enumerable is skipped; only later changes are acted on. Each later
    /// change either ends the scope because the app is installed, handles a dropped install when no
    /// session exists while installing, or forwards the session to HandleInstallingApp.
    /// </summary>
    private async Task ObserveAppStateChangesAsync(AsyncStateChangeEnumerable<EmulatorAppInfo> stateChanges)
    {
        try
        {
            // For example, with values A, B, C, value A only clears the flag, and B and C are
            // processed.
            bool initialRun = true;
            await foreach (EmulatorAppInfo state in stateChanges)
            {
                if (!initialRun)
                {
                    // If the emulator has no user state, do nothing.
                    if (!state.IsPcsAndroidUserStateNull)
                    {
                        var session = state.AppInstallSession;
                        var app = state.App;

                        // The app is installed and no install is running, so this scope is done.
                        if (app != null && (session == null || !session.IsInstalling()))
                        {
                            // Success is logged here only for a fresh Applied result while the
                            // state is not Installed yet. An app that appears without such a
                            // session still ends the scope, but no success is logged.
                            if (GetCurrentState().Status != UserInitiatedInstall.Types.Status.Installed && session?.Finished?.Result == AndroidInstallSession.Types.Finished.Types.Result.Applied)
                            {
                                LogInstallSuccess(GetCurrentState().Request);
                            }

                            // The only return context that carries the installed app.
                            _returnContext = new ReturnContext(InstalledApp: new LibraryApp(app), Reason: ReturnReason.AppInstalled);

                            // Reset state
                            TraceWithPrefix($"Reset {PackageName} install session state as app is installed.");
                            // Clearing the retry count before invalidating means a later install
                            // of this package starts with a full retry budget. The break is the
                            // only normal exit from the loop.
                            _retrier.ClearInstallRetryCount();
                            Invalidate();
                            break;
                        }

                        // Install attempt was dropped by the emulator if we were expecting one but session is missing.
                        if (session == null)
                        {
                            // A missing session only counts as dropped while the state expects an
                            // install in progress; otherwise it is ignored.
                            if (GetCurrentState().IsInstalling())
                            {
                                HandleInstallDroppedByPhonesky();
                            }
                        }
                        // Process install session changes if there is one.
                        else
                        {
                            // Every state transition driven by a live session goes through this
                            // call.
                            HandleInstallingApp(state.AppInstallSession);
                        }
                    }
                }
                initialRun = false;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation of the invalidation token ends the loop here. No return context is set,
            // so unless another path set one, OnInvalidated uses ExternallyInvalidated.
            _log.Info($"Done observing install sessions for {PackageName}");
        }
        catch (Exception e)
        {
            _log.Error($"Unexpected exception observing install sessions for {PackageName}: {e:full}");
            // Any other exception ends observing for good, and the scope invalidates itself with
            // ExceptionOccurred.
            _returnContext = new ReturnContext(Reason: ReturnReason.ExceptionOccurred);
            Invalidate();
        }
    }

    /// <summary>
    /// Marks the install Failed and logs the host system state as the reason, then invalidates.
    /// OnInvalidated calls it for AccountRemoved.
    /// </summary>
    internal void OnLibraryReset(HostSystemStateWrapper.Types.HostSystemState reason)
    {
        using (var mutation = GetStateMutator(out var userInitiatedInstall))
        {
            userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Failed;

            LogInstallHostSystemStateFailure(userInitiatedInstall.Request, reason);
        }
        Invalidate();
    }

    /// <summary>
    /// Waits until the Android user controller reports a ready user, then sends through it. The
    /// bool result is the user controller's install result.
    /// </summary>
    private async Task<bool> SendInstallRequestToEmulatorAsync(InstallGameRequest request, Guid pendingRequestId)
    {
        // Find the Android user while capturing the given argument. This prevents accidentally using out-of-date state
        // if the scope is invalidated at some point.
        return await WhenActive(_androidUserController.EnsureAndroidUserReady()).AsyncReturn(
            (androidUserReadyController, ct) => CheckStateAndSendInstallRequestToUserControllerAsync(androidUserReadyController, request, ct, pendingRequestId)
        );
    }

    /// <summary>
    /// Checks again under SyncRoot that the request is still the pending one before sending. For
    /// example, request A gets ID a; if a cancel sets Canceling and clears the ID before the user
    /// is ready, this check throws and the send returns false.
    /// </summary>
    private Task<bool> CheckStateAndSendInstallRequestToUserControllerAsync(IAndroidUserReadyController androidUserReadyController, InstallGameRequest emulatorRequest, CancellationToken cancellationToken, Guid pendingRequestId)
    {
        using (Lock.On(_observable.SyncRoot))
        {
            if (GetCurrentState().Status != UserInitiatedInstall.Types.Status.RequestedForInstall ||
                _pendingInstallRequestId != pendingRequestId)
            {
                throw new InvalidOperationException(); // request ID didn't match
            }

            // Stored under the same lock that CancelAsync reads it under, so a cancel either waits
            // for this task or finds the request unsent and cancels it locally.
            _userInstallRequestTask = androidUserReadyController.InstallAsync(emulatorRequest, cancellationToken);

            return _userInstallRequestTask;
        }
    }

    /// <summary>
    /// Logs the cancel attempt with the current download percentage, then starts CancelAsync
    /// without awaiting it; its bool result is not used.
    /// </summary>
    public void CancelInstall(CancelInstallRequest request)
    {
        LogCancelInstallAttempt();
        CancelAsync(request);
    }

    /// <summary>
    /// Snapshots the status, pending ID and request tasks under SyncRoot, then moves to Canceling.
    /// An unsent request is canceled locally. A failed send is marked Canceled without contacting
    /// the emulator. Otherwise a cancel goes to the Android user, and the status is restored if
    /// that fails.
    /// </summary>
    private async Task<bool> CancelAsync(CancelInstallRequest request)
    {
        UserInitiatedInstall.Types.Status initialStatus;
        Guid pendingInstallRequestId;
        Task<EmulatorRequestResult>? emulatorInstallRequestTask;
        Task<bool>? userInstallRequestTask;

        using (Lock.On(_observable.SyncRoot))
        {
            var state = GetCurrentState();
            initialStatus = state.Status;
            pendingInstallRequestId = _pendingInstallRequestId;
            emulatorInstallRequestTask = _emulatorInstallRequestTask;
            userInstallRequestTask = _userInstallRequestTask;

            _log.Info($"Cancel request received for package {PackageName} with status {initialStatus}");

            // For example, an Installed, Failed, Canceling or NotInstalled status rejects the
            // cancel with a NotInflightCancellation metric and leaves the state as it was.
            if (state.IsFinished() || state.Status == UserInitiatedInstall.Types.Status.Canceling || state.Status == UserInitiatedInstall.Types.Status.NotInstalled)
            {
                LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason.NotInflightCancellation);
                return false;
            }

            // Clearing the pending ID makes a request still waiting for the user fail its
            // send-time check, because the status is no longer RequestedForInstall.
            SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.Canceling, requestId: Guid.Empty);
        }

        // If the install request has been sent, wait for its result before deciding whether to send the cancel request.
        bool installRequestSucceeded = false;
        if (emulatorInstallRequestTask != null)
        {
            try
            {
                // Waits outside the lock, so session events can still be handled while the send
                // completes.
                installRequestSucceeded = (await emulatorInstallRequestTask).IsSuccess();
            }
            catch (Exception e) // not expected. but log it nonetheless.
            {
                _log.Info($"Install request threw an exception: {e.Message} for {PackageName}");
            }

            // If we haven't even been able to send the install request to emulator, don't try to cancel it.
            if (!installRequestSucceeded)
            {
                // Marks Canceled and logs a cancel success without sending a cancel; the method
                // reports true.
                ProcessSentInstallRequest();
                return true;
            }
        }
        else if (userInstallRequestTask != null)
        {
            try
            {
                // A false result and an exception both count as "not sent", so no cancel goes to
                // the emulator.
                installRequestSucceeded = await userInstallRequestTask;
            }
            catch (Exception e) // not expected. but log it nonetheless.
            {
                _log.Info($"Install request threw an exception: {e.Message} for {PackageName}");
            }

            // If we haven't even been able to send the install request to emulator, don't try to cancel it.
            if (!installRequestSucceeded)
            {
                ProcessSentInstallRequest();
                return true;
            }
        }
        else if (pendingInstallRequestId.CompareTo(Guid.Empty) != 0)
        {
            // Uses the pending ID snapshot taken before it was cleared: a prepared but unsent
            // request is canceled locally, and the scope ends with InstallCancelled.
            SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.Canceled, requestId: Guid.Empty);

            _log.Info($"Install request hasn't been sent to emulator yet for package {PackageName},", $"marking it as 'Cancelled'");

            LogInstallCancelSuccess(_systemState.GetHostSystemState());

            _returnContext = new ReturnContext(Reason: ReturnReason.InstallCancelled);
            Invalidate();

            return true;
        }

        // Reached when the install was sent successfully, or when no request was pending and no
        // send task exists, as when an install is already running. The cancel then has to go
        // through the emulator's Android user.
        _log.Info($"Sending canceling request to emulator, {PackageName} has ongoing", $"session: {GetCurrentState().AndroidInstallSession}");

        // Find the Android user while capturing the given common arguments. This prevents accidentally using
        // out-of-date state if the scope is invalidated at some point.
        EmulatorRequestResult emulatorResult;

        try
        {
            // The user controller's bool becomes a Success result, or a Failure with reason
            // Unknown.
            emulatorResult = await WhenActive(_androidUserController.EnsureAndroidUserReady()).AsyncReturn((androidUserReadyController, ct) =>
                    androidUserReadyController.CancelInstallAsync(request)
                )
                ? new EmulatorRequestResult { Success = new EmulatorRequestResult.Types.Success() }
                : new EmulatorRequestResult { Failure = new EmulatorRequestResult.Types.Failure { Reason = EmulatorRequestResult.Types.Failure.Types.Reason.Unknown } };
        }
        catch (ScopeInvalidatedException)
        {
            // Invalidation while waiting for the user turns into the MultiGame failure, so the
            // failure branch below runs.
            emulatorResult = _blockedEmulatorResult;
        }

        // The status goes back to what it was before the cancel, with the original pending ID, but
        // only if it is still Canceling. A status a session event set in the meantime is kept. For
        // example, Installing goes to Canceling and back to Installing.
        if (emulatorResult.IsFailure())
        {
            _log.Warn($"Cancel install failure: request for {PackageName} cannot be processed.");

            LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason.EmulatorCommunicationError);
            // Change request to initial and continue
            if (GetCurrentState().Status == UserInitiatedInstall.Types.Status.Canceling)
            {
                SetStatusAndInstallRequestId(initialStatus, requestId: pendingInstallRequestId);
            }

            // Skipped when the stored request is Quiet.
            if (ShouldShowErrorDialog())
            {
                AppLibraryDialogHelper.ShowErrorDialog(
                    _dialogService,
                    StringResources.CancelInstallErrorTitle,
                    StringResources.CancelInstallErrorText
                );
            }
            return false;
        }

        // True here only means the cancel was sent. Canceled is set later, when
        // HandleInstallingApp sees a non-Applied finish while the state is Canceling.
        _log.Info($"Cancel request for {PackageName} has been successfully sent.");
        return true;
    }

    /// <summary>
    /// The local-cancel path for an install request that was never sent successfully. It does not
    /// invalidate the scope.
    /// </summary>
    private void ProcessSentInstallRequest()
    {
        _log.Info($"Install request to emulator for {PackageName} failed,", $"no need to send cancellation request to emulator. Marking as 'Cancelled'");

        SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.Canceled, requestId: Guid.Empty);
        LogInstallCancelSuccess(_systemState.GetHostSystemState());
    }

    /// <summary>
    /// Fills a default return reason and stops any pending failure commit. It then overrides the
    /// reason for shutdown, or resets the library for a removed account, settles the open
    /// interaction, and hands control back to the parent.
    /// </summary>
    protected override void OnInvalidated()
    {
        // ??= keeps the reason set by whichever path called Invalidate.
        _returnContext ??= new ReturnContext(Reason: ReturnReason.ExternallyInvalidated);

        _finalizeInstallFailureScheduler.Unschedule();

        // The with expression copies the record and replaces only Reason, so an InstalledApp
        // already set is kept.
        if (FindInvalidationReason() is AppShutdownReason)
        {
            _returnContext = _returnContext with { Reason = ReturnReason.ServiceShutdown };
            _log.Info($"Service is shutting down");
        }
        else if (FindInvalidationReason() is AccountRemovedReason)
        {
            // Marks the install Failed and logs AccountRemoved as the host system state. The
            // return reason stays as set above.
            OnLibraryReset(HostSystemStateWrapper.Types.HostSystemState.AccountRemoved);
        }

        // The interaction is completed when the app was installed, and failed with the last
        // recorded reason otherwise. With no recorded failure reason nothing is reported for it.
        if (_interactionId != null)
        {
            var interactionId = _interactionId.GetValueOrDefault();

            if (_returnContext.Reason == ReturnReason.AppInstalled)
            {
                _userInteractionModule.CompleteGameInstall(interactionId);
            }
            else if (_interactionFailureReason != null)
            {
                var interactionFailureReason = _interactionFailureReason.GetValueOrDefault();

                _userInteractionModule.FailGameInstall(interactionId, interactionFailureReason);
            }
        }

        _log.Info($"OnInvalidated for {PackageName} with return reason {_returnContext.Reason}");

        _observable.ReturnControlToParent(ReturnControlMode.Bind, _returnContext);
    }

    /// <summary>
    /// Applies one session event under SyncRoot. It reads the state once, derives progress, speed
    /// and queue logging, and picks a status change. It then writes status, session and speed
    /// metrics in one mutation only if something changed. A finished non-Applied session outside
    /// canceling goes to HandleInstallFailureLocked instead.
    /// </summary>
    private void HandleInstallingApp(AndroidInstallSession session)
    {
        bool needsInvalidate = false;
        bool processedNewInstallEvent = false;
        UserInitiatedInstall.Types.Status? newInstallState = null;

        if (PackageName != session.PackageName)
        {
            throw new Exception($"HandleInstallingApp {session.PackageName} does not match expected {PackageName}");
        }

        // Held across the read and the write, so CancelAsync and the send-time check, which take
        // the same lock, cannot change the state in between.
        using (Lock.On(_observable.SyncRoot))
        {
            // Atomically read the current state, and write the new state.
            var readonlyState = GetCurrentState();

            // If the queue status indicates the installation is downloading, get the percentage complete if the event provides it.
            AndroidInstallSession.Types.InstallQueueStatus installQueueStatus = session.InstallQueueStatus;
            HostSystemStateWrapper.Types.HostSystemState systemState = _systemState.GetHostSystemState();

            // For example, Downloading with progress 40 gives 40, Downloading with no progress
            // detail gives 0, and any other queue status gives null.
            _downloadPercentage = installQueueStatus == AndroidInstallSession.Types.InstallQueueStatus.Downloading ? session.Downloading?.ProgressPercentage ?? 0 : null;

            // True only while a download is under way and the session is neither finished nor
            // failed. When it is false, leftover speed and ETA are cleared below.
            bool isInstalling = (session.IsDownloading() || installQueueStatus == AndroidInstallSession.Types.InstallQueueStatus.Downloading) && !session.IsFinished() && !session.IsFailed();

            // Logs each queue status once per change, not once per event.
            if (_lastInstallQueueStatusLogged != installQueueStatus)
            {
                LogInstallQueueStatus(installQueueStatus);
                _lastInstallQueueStatusLogged = installQueueStatus;
            }

            // A session that is not failed after a failure means the install was retried.
            if (readonlyState.Status == UserInitiatedInstall.Types.Status.Failed && !session.IsFailed())
            {
                // Logged as a Retry attempt. Queue logging and speed measurement restart for the
                // new attempt.
                LogInstallAttempt(readonlyState.Request, AttemptEventSourceWrapper.Types.AttemptEventSource.Retry);
                newInstallState = UserInitiatedInstall.Types.Status.Installing;
                _lastInstallQueueStatusLogged = AndroidInstallSession.Types.InstallQueueStatus.InstallQueueUnknown;

                // reset download speed calculator when an install restarts.
                _speedCalculator = _speedCalculatorFactory.Create();
            }

            DownloadSpeedResult? speedResult = null;

            // Skipped when total size is unknown or zero, so no speed is computed from a zero
            // denominator.
            if (session.Downloading != null && session.Downloading.TotalBytes > 0)
            {
                speedResult = _speedCalculator.RecordProgress(
                    session.Downloading.FinishedBytes,
                    session.Downloading.TotalBytes
                );
            }

            // Guard against "extra" finish events, when the state is already finished.
            if (session.IsFinished() && !readonlyState.IsFinished())
            {
                // Only marks Installed. The scope itself ends later, when the observer sees the
                // installed app.
                if (session.Finished.Result == AndroidInstallSession.Types.Finished.Types.Result.Applied)
                {
                    LogInstallSuccess(readonlyState.Request);
                    if (readonlyState.Status != UserInitiatedInstall.Types.Status.Installed)
                    {
                        newInstallState = UserInitiatedInstall.Types.Status.Installed;
                    }
                }
                else if (readonlyState.IsCanceling())
                {
                    // A finish that is not Applied while Canceling counts as the cancel
                    // completing.
                    LogInstallCancelSuccess(systemState);
                    if (readonlyState.Status != UserInitiatedInstall.Types.Status.Canceled)
                    {
                        newInstallState = UserInitiatedInstall.Types.Status.Canceled;
                        _returnContext = new ReturnContext(Reason: ReturnReason.InstallCancelled);
                        // Deferred until after the state write below, so the Canceled status is
                        // published before the scope ends.
                        needsInvalidate = true;
                    }
                }
                else
                {
                    // This will handle its own state transitions/recording.
                    HandleInstallFailureLocked(readonlyState, session, systemState);
                    // Skips the session and metrics write below; the failure path does its own.
                    return;
                }
            }
            else if (readonlyState.Status == UserInitiatedInstall.Types.Status.RequestedForInstall && !session.IsFinished())
            {
                // The first unfinished session after a request moves the state to Installing.
                newInstallState = UserInitiatedInstall.Types.Status.Installing;
            }

            // Value comparison with the stored session, so an identical repeated event is not
            // counted or stored again.
            if (!session.Equals(readonlyState.AndroidInstallSession))
            {
                // For example, with the threshold at 7, the seventh distinct event after the
                // request clears the retry count, and so does each event after it.
                _numUniqueSessionEventsPerInstallRequest.IncrementAndGet();

                if (_numUniqueSessionEventsPerInstallRequest.Value >= _minUniqueSessionEventsToBeConsideredHealthy)
                {
                    TraceWithPrefixAndGuid($"reset {PackageName} install session state as install progress has progressed far enough.");
                    _retrier.ClearInstallRetryCount();
                }

                // Marks activity for the timeout watchdog only on distinct events.
                _appInstallationPulseMonitor.ObservedInstallActivity(PackageName, ObservationType.InstallationUpdate);
                processedNewInstallEvent = true;
            }

            // For example, a session that has finished or stopped downloading while the state
            // still carries a speed or ETA needs clearing even if nothing else changed.
            var hasStaleDownloadSpeed = !isInstalling && (readonlyState.DownloadSpeedLatest != null || readonlyState.HasDownloadEtaSeconds);
            // A single mutation is opened only when there is something to write.
            if (newInstallState != null || processedNewInstallEvent || speedResult != null || hasStaleDownloadSpeed)
            {
                using var mutation = GetStateMutator(out UserInitiatedInstall userInitiatedInstall);

                if (newInstallState != null)
                {
                    userInitiatedInstall.Status = newInstallState.Value;
                }

                if (processedNewInstallEvent)
                {
                    // Storing the session makes later identical events compare equal. Fresh
                    // progress also drops any pending reattempt flag.
                    userInitiatedInstall.AndroidInstallSession = session;
                    userInitiatedInstall.NeedsRetry = false;
                }

                ApplyDownloadSpeedMetrics(userInitiatedInstall, speedResult, hasStaleDownloadSpeed);
            }

            // The mutation above was disposed at the end of its block, so the Canceled status is
            // written before invalidation runs.
            if (needsInvalidate)
            {
                Invalidate();
            }
        }
    }

    /// <summary>
    /// A fresh measurement wins over clearing. For example, a result of 2,000,000 bytes per second
    /// with an ETA of 30 seconds is stored even when hasStaleDownloadSpeed is true.
    /// </summary>
    private static void ApplyDownloadSpeedMetrics(
        UserInitiatedInstall userInitiatedInstall,
        DownloadSpeedResult? speedResult,
        bool hasStaleDownloadSpeed)
    {
        if (speedResult != null)
        {
            userInitiatedInstall.DownloadSpeedLatest = new DownloadSpeedMetrics
            {
                LatestRecordedBytesPerSecond = speedResult.Value.SpeedBytesPerSec
            };
            userInitiatedInstall.DownloadEtaSeconds = speedResult.Value.EtaSeconds;
        }
        else if (hasStaleDownloadSpeed)
        {
            ClearDownloadSpeedMetrics(userInitiatedInstall);
        }
    }

    /// <summary>
    /// Clears both the speed and the ETA, so the state never carries one without the other.
    /// </summary>
    private static void ClearDownloadSpeedMetrics(UserInitiatedInstall userInitiatedInstall)
    {
        userInitiatedInstall.DownloadSpeedLatest = null;
        userInitiatedInstall.ClearDownloadEtaSeconds();
    }

    /// <summary>
    /// Called with SyncRoot held. It drops repeated failures of the same session, fails at once
    /// when the host system is unhealthy, and otherwise lets the retrier choose: resend now, resend
    /// after a flag-defined delay, or commit the failure through the scheduler.
    /// </summary>
    private void HandleInstallFailureLocked(
        UserInitiatedInstall readonlyState,
        AndroidInstallSession session,
        HostSystemStateWrapper.Types.HostSystemState systemState)
    {
        // Don't bother processing the same session if an identical "fail" event comes twice.
        long sessionTimestamp = session.Finished.TimestampMs;
        // Exchange stores the new timestamp and returns the previous one. For example, two events
        // with TimestampMs 1000: the first gets -1 back and proceeds, the second gets 1000 back
        // and returns.
        if (Interlocked.Exchange(ref _handledFailedInstallSessionId, sessionTimestamp) == sessionTimestamp) return;

        // Treat install as host system state error.
        if (systemState != HostSystemStateWrapper.Types.HostSystemState.Ok)
        {
            // Host problems fail the install at once, without going through the scheduler or the
            // retrier.
            using (GetStateMutator(out var userInitiatedInstall))
            {
                userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Failed;
                ClearDownloadSpeedMetrics(userInitiatedInstall);
            }

            LogInstallHostSystemStateFailure(readonlyState.Request, systemState);
        }
        // Retry to install this package if the install failed and retrier allows it.
        else
        {
            // Maps the session's finish into the failure reason that both the retrier and the
            // metrics use.
            var failureReason = SingleLibraryAppScope.MapFailureReason(session);
            var retryStatus = _retrier.GetRetryStatusForFailureReason(failureReason);

            if (retryStatus == LibraryAppInstallRetrier.RetryStatus.CanRetry)
            {
                LogInstallRetriableFailure(readonlyState.Request, failureReason);
                // Runs on a background task, so this method returns while the lock is still held.
                BackgroundOperations.Add(RetryInstallRequestAsync());
            }
            else if (retryStatus == LibraryAppInstallRetrier.RetryStatus.DelayRetry)
            {
                LogInstallRetriableFailure(readonlyState.Request, failureReason);
                // The delay comes from a feature flag in milliseconds and is passed to Task.Delay
                // in the retry.
                var retryDelayMs = _phenotypeFlagsController.Flags.AppLibraryFeature.ApiDisabledFailureDelayMs;
                BackgroundOperations.Add(RetryInstallRequestAsync(retryDelayMs));
            }
            else if (retryStatus == LibraryAppInstallRetrier.RetryStatus.Never)
            {
                TraceWithPrefixAndGuid("detected non-retriable install error, committing the error.");
                // A zero delay commits a non-retriable failure as soon as the scheduler runs it.
                _finalizeInstallFailureScheduler.RescheduleEvent(TimeSpan.Zero, session);
            }
            else if (retryStatus == LibraryAppInstallRetrier.RetryStatus.ExhaustedRetry)
            {
                TraceWithPrefixAndGuid("detected install error and exhausted retries, waiting to commit the error");
                // Retries are used up; the failure is committed after
                // TimeToWaitToReportFailedInstall.
                _finalizeInstallFailureScheduler.RescheduleEvent(_androidGameLibraryUtils.TimeToWaitToReportFailedInstall, session);
            }
            else
            {
                TraceWithPrefixAndGuid($"detected install error with unsupported retry status {retryStatus}");
                // Any other retry status is handled like exhausted retries.
                _finalizeInstallFailureScheduler.RescheduleEvent(_androidGameLibraryUtils.TimeToWaitToReportFailedInstall, session);
            }
        }
    }

    /// <summary>
    /// Reuses the stored request so a retry keeps its referrer, deep link and flags. Only when none
    /// is stored does it build a minimal request from the account email and package name.
    /// </summary>
    private InstallGameRequest CreateInternalInstallRequest()
    {
        UserInitiatedInstall userInitiatedInstall = GetCurrentState();
        if (userInitiatedInstall.Request != null)
        {
            return userInitiatedInstall.Request;
        }

        return new InstallGameRequest
        {
            AccountEmail = _androidUserController.Email,
            PackageName = PackageName
        };
    }

    /// <summary>
    /// Sets RequestedForInstall with an empty pending ID so the duplicate check in
    /// PrepareToSendInstallRequest lets the resend through. It then optionally waits and resends as
    /// a Retry on a new task; callers add that task to BackgroundOperations.
    /// </summary>
    private Task RetryInstallRequestAsync(int? optionalDelay = null)
    {
        async Task RetryInstallRequestInternalAsync()
        {
            try
            {
                SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.RequestedForInstall, requestId: Guid.Empty);
                if (optionalDelay != null)
                {
                    // Invalidation during the delay throws OperationCanceledException, which the
                    // catch below traces.
                    await Task.Delay(optionalDelay.Value, InvalidationToken);
                }
                await SendInstallRequestInternalAsync(
                    request: CreateInternalInstallRequest(),
                    AttemptEventSourceWrapper.Types.AttemptEventSource.Retry,
                    forceInstallAttempt: false);
            }
            catch (OperationCanceledException e)
            {
                // Only traced. Other failures of the resend are already turned into false by
                // SendInstallRequestInternalAsync.
                TraceWithPrefixAndGuid($"Install retry with delay invalidated: {e}");
            }
        }

        // The retry runs on a new task.
        return Task.Run(RetryInstallRequestInternalAsync);
    }

    /// <summary>
    /// Writes the status and pending ID in one mutation. Speed and ETA are kept only for
    /// Installing; for example, moving to Canceling or Failed clears both.
    /// </summary>
    private void SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status status, Guid requestId)
    {
        using (GetStateMutator(out var userInitiatedInstall))
        {
            userInitiatedInstall.Status = status;
            if (status != UserInitiatedInstall.Types.Status.Installing)
            {
                ClearDownloadSpeedMetrics(userInitiatedInstall);
            }

            _pendingInstallRequestId = requestId;
        }
    }

    /// <summary>
    /// Resends only while the scope is valid, an install is requested or running, and NeedsRetry is
    /// set, for example by an earlier emulator shutdown. The current state's stored request is
    /// reused.
    /// </summary>
    private void ReattemptInFlightInstallAttempts(AttemptEventSourceWrapper.Types.AttemptEventSource source)
    {
        UserInitiatedInstall state = GetCurrentState();

        if (IsValid && state.IsInstallRequestedOrInstalling() && state.NeedsRetry)
        {
            StartInstallRequestNoAwait(source);
        }
    }

    /// <summary>
    /// Settles an in-flight install when the emulator stops. A data-wipe reason, with the dialog
    /// flag on, fails through InstallProcessFailed. An unhealthy stop during RequestedForInstall
    /// fails the install. A second stop during a marked retry cancels it. Any other stop marks it
    /// for retry.
    /// </summary>
    internal void TerminateInFlightInstallDueToEmulatorShutDown(EmulatorStoppingReason emulatorStoppingReason)
    {
        var stoppingReason = emulatorStoppingReason.KiwiStoppingReason;
        var unhealthyStatus = emulatorStoppingReason.KiwiUnhealthyStatus;
        // A missing exit code is reported as 0.
        var exitCode = emulatorStoppingReason.ExitCode ?? 0;

        // A stop that calls for a data wipe fails the install with the wipe's reason, for the data wipe dialog.
        var failureReason = EmulatorRequestResult.StoppingReasonToFailureReason(stoppingReason);
        // Returns before opening a mutation; InstallProcessFailed writes its own status.
        if (IsDataWipeDialogEnabled(failureReason))
        {
            InstallProcessFailed(new EmulatorRequestResult.Types.Failure { Reason = failureReason });
            return;
        }

        // All three branches below write through this one mutation, which stays open until the
        // method returns.
        using var mutation = GetStateMutator(out var userInitiatedInstall);

        // Some kind of runtime crash happened while the install was requested, fail the install.
        if (stoppingReason.IsUnhealthyStoppingReason() && userInitiatedInstall.Status == UserInitiatedInstall.Types.Status.RequestedForInstall)
        {
            // Failed with NeedsRetry false, so ReattemptInFlightInstallAttempts will not resend
            // it.
            userInitiatedInstall.NeedsRetry = false;
            userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Failed;

            // Records the stopping reason, exit code and last known health status along with the
            // failure, and rotates the attempt GUID.
            LogInstallFailureWithStoppingReasonAndExitCode(userInitiatedInstall.Request, FailureReasonWrapper.Types.FailureReason.EmulatorCommunicationErrorAfterAttemptToInstallWithCrashKill, stoppingReason, exitCode, unhealthyStatus);

            TraceWithPrefixAndGuid("Install error due to emulator crash on attempt.");

            if (ShouldShowErrorDialog() && !IsDataWipeDialogEnabled(EmulatorRequestResult.StoppingReasonToFailureReason(emulatorStoppingReason.KiwiStoppingReason)))
            {
                AppLibraryDialogHelper.ShowErrorDialog(
                    _dialogService,
                    StringResources.GameInstallErrorTitle,
                    StringResources.TryAgainErrorText
                );
            }

            // The next attempt starts with a full retry budget.
            _retrier.ClearInstallRetryCount();
        }
        // The install was already marked for retry.
        else if (userInitiatedInstall.NeedsRetry)
        {
            // The retry failed entirely, so it is not retried again.
            TraceWithPrefixAndGuid("failed retry installation");

            // Canceled with NeedsRetry false ends the install quietly instead of retrying a second
            // time.
            userInitiatedInstall.NeedsRetry = false;
            userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Canceled;

            // Logged as "Cancelled" as the user never asked for this retry.
            LogInstallCancelSuccess(HostSystemStateWrapper.Types.HostSystemState.UserCanceled);
        }
        // Mark this install to be retried.
        else
        {
            TraceWithPrefixAndGuid("marking package for retry.");

            // ReattemptInFlightInstallAttempts picks this up, and InstallProcessFailed returns
            // early while it is set.
            userInitiatedInstall.NeedsRetry = true;

            // Log cancel since this install attempt did not complete.
            LogInstallCancelSuccess(HostSystemStateWrapper.Types.HostSystemState.UserCanceled);
        }
    }

    /// <summary>
    /// True only when the data wipe dialog flag is on and the reason is one of the three data wipe
    /// reasons; any other reason gives false.
    /// </summary>
    private bool IsDataWipeDialogEnabled(EmulatorRequestResult.Types.Failure.Types.Reason failureReason)
    {
        if (_phenotypeFlagsController == null) return false;

        var result = _phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog;

        if (result)
        {
            result = failureReason is EmulatorRequestResult.Types.Failure.Types.Reason.InstallDataWipeRequired or
                EmulatorRequestResult.Types.Failure.Types.Reason.CorruptStateFoldersDetected or
                EmulatorRequestResult.Types.Failure.Types.Reason.DataWipeRequired;
        }

        return result;
    }

    /// <summary>
    /// Valid only while Canceling: it finishes the cancel locally and ends the scope with
    /// InstallCancelled. Any other status throws.
    /// </summary>
    internal void TerminateInFlightCancelDueToEmulatorShutDown()
    {
        if (GetCurrentState().IsCanceling())
        {
            SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.Canceled, requestId: Guid.Empty);
            LogInstallCancelSuccess(HostSystemStateWrapper.Types.HostSystemState.UserCanceled);

            _returnContext = new ReturnContext(Reason: ReturnReason.InstallCancelled);
            Invalidate();
        }
        else
        {
            throw new Exception($"SingleLibraryAppScope: ProcessEmulatorShutDownWhileCancelInflight should not be be called for {PackageName} as it does not have an inflight cancel.");
        }
    }

    /// <summary>
    /// Handles an install timeout. It returns true when a Failed status with NeedsRetry was
    /// committed, and false when no install is in flight or a retry was started. For example, a
    /// healthy host with retries left gives false and the retry runs in the background.
    /// </summary>
    internal bool ProcessTimeout()
    {
        using var mutation = GetStateMutator(out var userInitiatedInstall);
        // The mutation stays uncommitted on the paths that return false.
        mutation.SetShouldCommit(false);

        if (!userInitiatedInstall.IsInstallRequestedOrInstalling()) return false;

        TraceWithPrefixAndGuid("detected install timeout.");

        var hostState = _systemState.GetHostSystemState();

        // Configurational error, such as the host being in a bad state.
        if (hostState != HostSystemStateWrapper.Types.HostSystemState.Ok)
        {
            // A host problem is logged as the failure reason instead of TimedOut.
            LogInstallHostSystemStateFailure(userInitiatedInstall.Request, hostState);
            userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Failed;
            // NeedsRetry is kept alongside Failed, so a reattempt can resend the install later.
            userInitiatedInstall.NeedsRetry = true;
            mutation.SetShouldCommit(true);

            return true;
        }
        // Check to see if we can keep retrying this install.
        else
        {
            // The retrier sees the timeout as a TimedOut failure, so it uses the same budget as
            // session failures.
            var status = _retrier.GetRetryStatusForFailureReason(FailureReasonWrapper.Types.FailureReason.TimedOut);

            if (status == LibraryAppInstallRetrier.RetryStatus.CanRetry)
            {
                LogInstallRetriableFailure(userInitiatedInstall.Request, FailureReasonWrapper.Types.FailureReason.TimedOut);
                BackgroundOperations.Add(RetryInstallRequestAsync());

                // Poor mans install timeout extension...
                _appInstallationPulseMonitor.ObservedInstallActivity(PackageName, ObservationType.InstallationUpdate);
                return false;
            }
            else
            {
                // Out of retries: the timeout becomes a committed failure.
                LogInstallFailure(userInitiatedInstall.Request, FailureReasonWrapper.Types.FailureReason.TimedOut);
                userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Failed;
                userInitiatedInstall.NeedsRetry = true;
                mutation.SetShouldCommit(true);

                return true;
            }
        }
    }

    /// <summary>
    /// The scheduler's callback for a failed session. It logs the failure, using the host system
    /// state when that is unhealthy. It then commits Failed with the session if not already Failed,
    /// shows the error dialog unless Quiet, and clears the retry count.
    /// </summary>
    private void FinalizeInstallFailure(AndroidInstallSession? failedSession)
    {
        using var mutation = GetStateMutator(out var userInitiatedInstall);
        // Nothing is published unless the status actually changes below.
        mutation.SetShouldCommit(false);

        // If the stored installation session has already failed, there is nothing to do.
        if (failedSession == null || userInitiatedInstall.AndroidInstallSession.IsFailed()) return;

        // Guards against a session for another package reaching this scope's scheduler.
        if (PackageName != failedSession.PackageName)
        {
            throw new Exception("SingleLibraryAppScope: FinalizeInstallFailure " + failedSession.PackageName + " does not match expected " + PackageName);
        }

        HostSystemStateWrapper.Types.HostSystemState hostSystemState = _systemState.GetHostSystemState();
        // Host system state error takes priority over install failure.
        if (hostSystemState != HostSystemStateWrapper.Types.HostSystemState.Ok)
        {
            // Host problems are reported instead of the session's own failure reason.
            LogInstallHostSystemStateFailure(userInitiatedInstall.Request, hostSystemState);
            TraceWithPrefixAndGuid($"Host system state error committed: {hostSystemState}. Session has " +
                $"Install Queue status: {failedSession.InstallQueueStatus}.");
        }
        else
        {
            LogInstallFailure(userInitiatedInstall.Request, SingleLibraryAppScope.MapFailureReason(failedSession));
            TraceWithPrefixAndGuid("install error committed. Finished with install finished result: " +
                $"{failedSession.Finished.Result}; InstallQueue status: " +
                $"{failedSession.InstallQueueStatus}.");
        }

        // The write is skipped when already Failed, but the logging above and the dialog below
        // still run.
        if (userInitiatedInstall.Status != UserInitiatedInstall.Types.Status.Failed)
        {
            userInitiatedInstall.Status = UserInitiatedInstall.Types.Status.Failed;
            userInitiatedInstall.AndroidInstallSession = failedSession;
            userInitiatedInstall.NeedsRetry = false;
            ClearDownloadSpeedMetrics(userInitiatedInstall);

            mutation.SetShouldCommit(true);
        }

        if (ShouldShowErrorDialog())
        {
            AppLibraryDialogHelper.ShowErrorDialog(
                _dialogService,
                StringResources.GameInstallErrorTitle,
                StringResources.TryAgainErrorText
            );
        }

        // The next attempt starts with a full retry budget.
        _retrier.ClearInstallRetryCount();
    }

    /// <summary>
    /// Called when the state expects an install but the package has no session. It resends at once
    /// while the retrier allows InstallIntentDropped, and otherwise fails the install and shows the
    /// error dialog unless Quiet.
    /// </summary>
    private void HandleInstallDroppedByPhonesky()
    {
        UserInitiatedInstall userInitiatedInstall = GetCurrentState();

        string message = "handle install dropped by Phonesky, latest install queue status: ";
        // Uses the queue status of the last stored session, or InstallQueueUnknown when none was
        // stored.
        AndroidInstallSession.Types.InstallQueueStatus installQueueStatus = userInitiatedInstall.AndroidInstallSession?.InstallQueueStatus ?? AndroidInstallSession.Types.InstallQueueStatus.InstallQueueUnknown;
        TraceWithPrefixAndGuid(message + installQueueStatus.ToString());

        if (_retrier.GetRetryStatusForFailureReason(FailureReasonWrapper.Types.FailureReason.InstallIntentDropped) == LibraryAppInstallRetrier.RetryStatus.CanRetry)
        {
            LogInstallRetriableFailure(userInitiatedInstall.Request, FailureReasonWrapper.Types.FailureReason.InstallIntentDropped);
            // retry right away without re-evaluating request state
            StartInstallRequestNoAwait(AttemptEventSourceWrapper.Types.AttemptEventSource.Retry);
        }
        else
        {
            LogInstallFailure(userInitiatedInstall.Request, FailureReasonWrapper.Types.FailureReason.InstallIntentDropped);
            // Failed with an empty pending ID; no reattempt flag is set here.
            SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.Failed, requestId: Guid.Empty);
            if (ShouldShowErrorDialog())
            {
                AppLibraryDialogHelper.ShowErrorDialog(
                    _dialogService,
                    StringResources.GameInstallErrorTitle,
                    StringResources.TryAgainErrorText
                );
            }
        }
    }

    /// <summary>
    /// Marks the install as requested and sends the install request in the background.
    /// </summary>
    internal void StartInstallRequestNoAwait(AttemptEventSourceWrapper.Types.AttemptEventSource attemptSource, bool forceAttempt = false)
    {
        // An empty pending ID lets the request below pass the duplicate check in
        // PrepareToSendInstallRequest.
        SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.RequestedForInstall, requestId: Guid.Empty);

        // The same fallback as CreateInternalInstallRequest: the stored request, or a minimal one
        // for this account and package.
        var request = GetCurrentState().Request ?? new InstallGameRequest
        {
            AccountEmail = _androidUserController.Email,
            PackageName = PackageName
        };

        // Added to BackgroundOperations without awaiting; its false result on rejection or failure
        // is not read here.
        BackgroundOperations.Add(SendInstallRequestInternalAsync(request, attemptSource, forceAttempt));
    }

    /// <summary>
    /// Dialogs are shown unless the stored request is marked Quiet; with no stored request they are
    /// shown.
    /// </summary>
    private bool ShouldShowErrorDialog()
    {
        return GetCurrentState().Request?.Quiet != true;
    }

    /// <summary>
    /// Records an install that failed because the emulator could not serve it. It returns early
    /// when a reattempt is already flagged or the reason is an emulator start failure. Low memory,
    /// data wipe and all other reasons end with Failed and an empty pending ID.
    /// </summary>
    private void InstallProcessFailed(EmulatorRequestResult.Types.Failure failure)
    {
        UserInitiatedInstall userInitiatedInstall = GetCurrentState();

        if (userInitiatedInstall.NeedsRetry)
        {
            TraceWithPrefixAndGuid("already tracking that we need to retry installation on next restart");
            return;
        }

        switch (failure.Reason)
        {
            // Emulator start failures are handled by AppLibraryModule, so nothing is logged here.
            case EmulatorRequestResult.Types.Failure.Types.Reason.ColdBootPending:
            case EmulatorRequestResult.Types.Failure.Types.Reason.CommunicationFailure:
            case EmulatorRequestResult.Types.Failure.Types.Reason.SecondChanceTimedOut:
            case EmulatorRequestResult.Types.Failure.Types.Reason.MultiGame:
            case EmulatorRequestResult.Types.Failure.Types.Reason.HostSystemNotSupported:
            case EmulatorRequestResult.Types.Failure.Types.Reason.HostSystemNotSupportedVbox:
            case EmulatorRequestResult.Types.Failure.Types.Reason.GpuNvidiaAmd:
            case EmulatorRequestResult.Types.Failure.Types.Reason.GpuUnknown:
            case EmulatorRequestResult.Types.Failure.Types.Reason.VtxNotEnabled:
            case EmulatorRequestResult.Types.Failure.Types.Reason.WindowsConfigIncompatible:
            case EmulatorRequestResult.Types.Failure.Types.Reason.VbsNotDisabled:
            case EmulatorRequestResult.Types.Failure.Types.Reason.ConsoleAuthenticationFailed:
                // Returns without changing the status or pending ID.
                TraceWithPrefixAndGuid("Emulator failed to start for install, letting AppLibraryModule handle.");
                return;

            // When emulator does not have enough RAM available to launch.
            case EmulatorRequestResult.Types.Failure.Types.Reason.LowMemorySystemSize:
                // Avoids logging a second host-state failure for an install already marked Failed.
                if (userInitiatedInstall.Status == UserInitiatedInstall.Types.Status.Failed)
                {
                    TraceWithPrefixAndGuid("Installation already marked as 'Failed' and metric logged.");
                }
                else
                {
                    LogInstallHostSystemStateFailure(userInitiatedInstall.Request, HostSystemStateWrapper.Types.HostSystemState.EmulatorCouldNotStartLowMempFailures);
                }

                TraceWithPrefixAndGuid("emulator low memory, cannot start.");

                if (ShouldShowErrorDialog())
                {
                    AppLibraryDialogHelper.ShowErrorDialog(
                        _dialogService,
                        StringResources.EmulatorCantStartLowMemoryDialogTitle,
                        StringResources.EmulatorCantStartLowMemoryDialogText.Replace("{GAME_TITLE}", PackageName)
                    );
                }

                break;

            case EmulatorRequestResult.Types.Failure.Types.Reason.InstallDataWipeRequired:
            case EmulatorRequestResult.Types.Failure.Types.Reason.CorruptStateFoldersDetected:
            case EmulatorRequestResult.Types.Failure.Types.Reason.DataWipeRequired:
                TraceWithPrefixAndGuid("Emulator failed to start due to data wipe error.");

                // Also kept for OnInvalidated, which fails the interaction again with this reason.
                _interactionFailureReason = Google.Hpe.Service.Emulator.InteractionFailureReasonConverter.ToInteractionFailureReason(failure.Reason);
                // The data wipe fix waits for this failure, while the failed install stays in the library.
                if (_interactionId is { } interactionId)
                {
                    _userInteractionModule.FailGameInstall(interactionId, _interactionFailureReason.Value);
                }

                break;

            // Every other launch failure should consider this game as "Failed" to be installed, until the game is retried.
            default:
                // Logged as an emulator communication error, whatever the original reason.
                LogInstallFailure(userInitiatedInstall.Request, FailureReasonWrapper.Types.FailureReason.EmulatorCommunicationError);
                TraceWithPrefixAndGuid("bad processing of install attempt.");

                if (ShouldShowErrorDialog())
                {
                    AppLibraryDialogHelper.ShowErrorDialog(
                        _dialogService,
                        StringResources.GameInstallErrorTitle,
                        StringResources.TryAgainErrorText
                    );
                }

                break;
        }
        // Every reason that reaches the end of the switch leaves the install Failed with no
        // pending request.
        SetStatusAndInstallRequestId(UserInitiatedInstall.Types.Status.Failed, requestId: Guid.Empty);
    }

    /// <summary>
    /// Given the install request is ignored, log the reason to metrics.
    /// </summary>
    public void LogInstallAttemptIgnoredWithUnexpectedState()
    {
        // The reason comes from the status read now. For Failed, Canceling, Canceled and
        // NotInstalled statuses, the trace step below throws after the metric is logged, and the
        // exception reaches the caller of PrepareToSendInstallRequest.
        var request = GetCurrentState().Request;

        var reason = GetInstallIgnoredReason();

        LogInstallIgnored(reason, request);
        OnInstallAttemptIgnored(reason);
    }

    /// <summary>
    /// Maps each status to the matching ignored reason. NotInstalled and any unlisted status give
    /// NotApplicable.
    /// </summary>
    private InstallIgnoredReasonWrapper.Types.InstallIgnoredReason GetInstallIgnoredReason()
    {
        return GetCurrentState().Status switch
        {
            UserInitiatedInstall.Types.Status.NotInstalled => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.NotApplicable,
            UserInitiatedInstall.Types.Status.RequestedForInstall => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.RequestedForInstall,
            UserInitiatedInstall.Types.Status.Installing => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Installing,
            UserInitiatedInstall.Types.Status.Canceling => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Canceling,
            UserInitiatedInstall.Types.Status.Installed => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Installed,
            UserInitiatedInstall.Types.Status.Canceled => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Canceled,
            UserInitiatedInstall.Types.Status.Failed => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Failed,
            _ => InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.NotApplicable
        };
    }

    /// <summary>
    /// Traces the three reasons that are expected when an install is ignored. Every other reason
    /// throws, because those statuses are meant to be accepted or handled before an install is
    /// ignored.
    /// </summary>
    private void OnInstallAttemptIgnored(InstallIgnoredReasonWrapper.Types.InstallIgnoredReason reason)
    {
        var message = "install ignored. ";
        switch (reason)
        {
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.RequestedForInstall:
                TraceWithPrefixAndGuid(message + "Already requested for install.");
                break;
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Installing:
                TraceWithPrefixAndGuid(message + "Is already installing.");
                break;
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Installed:
                TraceWithPrefixAndGuid(message + "Is already installed.");
                break;
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Failed:
                throw new Exception($"{nameof(AndroidAppInstallingScope)}: " +
                    $"{nameof(OnInstallAttemptIgnored)} should not be logging install for failed package " +
                    $"{PackageName} as it should have been handled at InstallInternal in AppLibraryModule.");
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Canceling:
                throw new Exception($"{nameof(AndroidAppInstallingScope)}: {nameof(OnInstallAttemptIgnored)} should " +
                    $"not be triggered for canceling package {PackageName} as it should have been handled at " +
                    $"logging  install InstallInternal in AppLibraryModule.");
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.Canceled:
                throw new Exception($"{nameof(AndroidAppInstallingScope)}: {nameof(OnInstallAttemptIgnored)} should " +
                    $"not be logging install for canceled package {PackageName} as it should have been handled at " +
                    $"InstallInternal in AppLibraryModule.");
            case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.NotApplicable:
                throw new Exception($"{nameof(AndroidAppInstallingScope)}: {nameof(OnInstallAttemptIgnored)} unknown reason." +
                    $" {GetCurrentState()}");
            default:
                throw new Exception($"{nameof(AndroidAppInstallingScope)}: {nameof(OnInstallAttemptIgnored)} unhandled reason: {reason}." +
                    $" {GetCurrentState()}");
        }
    }

    /// <summary>
    /// True only when a request is stored and its DebugRequest is true.
    /// </summary>
    private bool IsDebugAttempt()
    {
        var request = GetCurrentState().Request;
        return request?.DebugRequest == true;
    }

    /// <summary>
    /// For example, package com.example.game with attempt ID 1234 on a debug request gives
    /// "(com.example.game|1234| [debug attempt]): message".
    /// </summary>
    private void TraceWithPrefixAndGuid(string message)
    {
        var debugAttempt = IsDebugAttempt() ? "| [debug attempt]" : "";
        _log.Info($"({PackageName}|{_guid}{debugAttempt}): {message}");
    }

    /// <summary>
    /// Like TraceWithPrefixAndGuid but without the attempt ID or debug marker, for messages not
    /// tied to one attempt.
    /// </summary>
    private void TraceWithPrefix(string message)
    {
        _log.Info($"({PackageName}): {message}");
    }

    /// <summary>
    /// At most one interaction is open at a time: any open one is failed as Abandoned before a new
    /// ID is started for this request.
    /// </summary>
    internal void ReportUserInitiatedInstall(InstallGameRequest request)
    {
        if (_interactionId != null)
        {
            var prevInteractionId = _interactionId.GetValueOrDefault();
            _userInteractionModule.FailGameInstall(prevInteractionId, InteractionFailureReason.Abandoned);
        }

        var interactionId = Guid.NewGuid();
        _interactionId = interactionId;
        _userInteractionModule.StartGameInstall(request.PackageName, interactionId);
    }

    /// <summary>
    /// Does not rotate the GUID, so the later queue, retry and outcome logs of this attempt share
    /// its ID.
    /// </summary>
    internal void LogInstallAttempt(InstallGameRequest? request, AttemptEventSourceWrapper.Types.AttemptEventSource eventSource)
    {
        _appLibraryRecorderWrapper.LogInstallAttempt(
            packageName: PackageName,
            attemptId: _guid,
            eventSource: eventSource,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation,
            dynastyGameInstallationFlow: null
        );
    }

    /// <summary>
    /// After the success is logged, the GUID is rotated so the next attempt gets its own ID.
    /// </summary>
    internal void LogInstallSuccess(InstallGameRequest? request)
    {
        _appLibraryRecorderWrapper.LogInstallSuccess(
            packageName: PackageName,
            attemptId: _guid,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation,
            dynastyGameInstallationFlow: null
        );
        AssignNewGuid();
    }

    /// <summary>
    /// A download percentage of -1 means the last session event was not Downloading.
    /// </summary>
    private void LogCancelInstallAttempt()
    {
        _appLibraryRecorderWrapper.LogCancelInstallAttemptWithDownloadPercentage(PackageName, _guid, _downloadPercentage ?? -1, IsDebugAttempt());
    }

    /// <summary>
    /// The cancel ends the attempt, so the GUID is rotated after logging.
    /// </summary>
    internal void LogInstallCancelSuccess(HostSystemStateWrapper.Types.HostSystemState hostSystemState)
    {
        _appLibraryRecorderWrapper.LogCancelAndroidInstallSuccess(hostSystemState, PackageName, _guid, IsDebugAttempt(), AcquisitionState);
        AssignNewGuid();
    }

    /// <summary>
    /// Does not rotate the GUID, since the install attempt is still under way.
    /// </summary>
    private void LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason failureReason)
    {
        _appLibraryRecorderWrapper.LogCancelInstallFailure(failureReason, PackageName, _guid, IsDebugAttempt(), dynastyGameInstallationFlow: null);
    }

    /// <summary>
    /// Records the interaction failure reason for OnInvalidated, logs the failure, then rotates the
    /// GUID.
    /// </summary>
    internal void LogInstallFailure(InstallGameRequest? request, FailureReasonWrapper.Types.FailureReason failureReason)
    {
        _interactionFailureReason = InteractionFailureReasonConverter.ToInteractionFailureReason(failureReason);
        _appLibraryRecorderWrapper.LogInstallFailure(
            failureReason: failureReason,
            packageName: PackageName,
            attemptId: _guid,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation,
            dynastyGameInstallationFlow: null
        );
        AssignNewGuid();
    }

    /// <summary>
    /// A terminal failure log like LogInstallFailure, with the emulator stop details added. It
    /// rotates the GUID but leaves the interaction failure reason unchanged.
    /// </summary>
    internal void LogInstallFailureWithStoppingReasonAndExitCode(InstallGameRequest? request, FailureReasonWrapper.Types.FailureReason failureReason, Stopping.Types.StoppingReason stoppingReason, int exitCode, HealthStatus lastKnownHealthStatus)
    {
        _appLibraryRecorderWrapper.LogInstallFailureWithStoppingReasonAndExitCode(
            failureReason: failureReason,
            stoppingReason: stoppingReason,
            exitCode: exitCode,
            lastKnownHealthStatus: lastKnownHealthStatus,
            packageName: PackageName,
            attemptId: _guid,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation
        );
        AssignNewGuid();
    }

    /// <summary>
    /// Does not rotate the GUID, so every retry of an attempt is logged under the same ID.
    /// </summary>
    internal void LogInstallRetriableFailure(InstallGameRequest? request, FailureReasonWrapper.Types.FailureReason failureReason)
    {
        _appLibraryRecorderWrapper.LogInstallRetriableFailure(
            failureReason: failureReason,
            packageName: PackageName,
            attemptId: _guid,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation
        );
    }

    /// <summary>
    /// Does not rotate the GUID; the ignored request does not end the running attempt.
    /// </summary>
    internal void LogInstallIgnored(InstallIgnoredReasonWrapper.Types.InstallIgnoredReason ignoredReason, InstallGameRequest? request)
    {
        _appLibraryRecorderWrapper.LogInstallIgnored(
            ignoredReason: ignoredReason,
            packageName: PackageName,
            attemptId: _guid,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation
        );
    }

    /// <summary>
    /// Records the interaction failure reason, logs the host state, then rotates the GUID. Disk
    /// details are collected only for InsufficientDiskSpave.
    /// </summary>
    internal void LogInstallHostSystemStateFailure(InstallGameRequest? request, HostSystemStateWrapper.Types.HostSystemState hostSystemState)
    {
        _interactionFailureReason = InteractionFailureReasonConverter.ToInteractionFailureReason(hostSystemState);

        HostDiskSpaceDetails? hostDiskSpaceDetails = hostSystemState == HostSystemStateWrapper.Types.HostSystemState.InsufficientDiskSpave
            ? _availableDiskSpaceMonitor.GetHostDiskSpaceDetails()
            : null;

        _appLibraryRecorderWrapper.LogInstallHostSystemStateFailure(
            state: hostSystemState,
            packageName: PackageName,
            attemptId: _guid,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState,
            deepLinkUrl: request?.DeepLinkUrl,
            referrer: request?.GameInstallReferrer,
            forHypervisorContinuation: request?.ForHypervisorContinuation,
            hostDiskSpaceDetails: hostDiskSpaceDetails
        );
        AssignNewGuid();
    }

    /// <summary>
    /// Called only when the queue status changes, so each status appears once per attempt until the
    /// reset on a new request or restart.
    /// </summary>
    internal void LogInstallQueueStatus(AndroidInstallSession.Types.InstallQueueStatus installQueueStatus)
    {
        _appLibraryRecorderWrapper.LogInstallQueueStatus(
            packageName: PackageName,
            attemptId: _guid,
            installQueueStatus: installQueueStatus,
            isDebugInstall: IsDebugAttempt(),
            acquisitionState: AcquisitionState
        );
    }

    /// <summary>
    /// The retrier gets the same new ID, so its logs match the scope's telemetry.
    /// </summary>
    private void AssignNewGuid()
    {
        _guid = Guid.NewGuid().ToString();
        _retrier.ResetGuid(_guid);
    }

    /// <summary>
    /// Builds scopes by pairing the services held here with the per-package arguments given to
    /// Create.
    /// </summary>
    public class Factory : IAndroidAppSubscopeFactory.IInstallingScopeFactory
    {
        private readonly IDialogService _dialogService;
        private readonly IEventSchedulerFactory _eventSchedulerFactory;
        private readonly IAvailableDiskSpaceMonitor _availableDiskSpaceMonitor;
        private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
        private readonly IAppLibrarySystemState _appLibrarySystemState;
        private readonly IUserInteractionModule _userInteractionModule;

        private readonly IDownloadSpeedCalculator.IFactory _speedCalculatorFactory;
        public Factory(
            IDialogService dialogService,
            IEventSchedulerFactory eventSchedulerFactory,
            IAvailableDiskSpaceMonitor availableDiskSpaceMonitor,
            AndroidGameLibraryUtils androidGameLibraryUtils,
            IAppLibrarySystemState appLibrarySystemState,
            IUserInteractionModule userInteractionModule,
            IDownloadSpeedCalculator.IFactory speedCalculatorFactory)
        {
            _dialogService = dialogService;
            _eventSchedulerFactory = eventSchedulerFactory;
            _availableDiskSpaceMonitor = availableDiskSpaceMonitor;
            _androidGameLibraryUtils = androidGameLibraryUtils;
            _appLibrarySystemState = appLibrarySystemState;
            _userInteractionModule = userInteractionModule;
            _speedCalculatorFactory = speedCalculatorFactory;
        }

        public AndroidAppInstallingScope Create(
            string packageName,
            MutableProtoObservable<UserInitiatedInstall> installingObservable,
            IAppInstallationPulseMonitor appInstallationPulseMonitor,
            IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
            IAndroidUserController androidUserController,
            IAsyncObservable<AndroidUsersState.Types.AndroidUser?> androidUserStateFromParent,
            IPhenotypeFlagsController phenotypeFlagsController)
        {
            return new AndroidAppInstallingScope(_dialogService,
                _eventSchedulerFactory,
                _availableDiskSpaceMonitor,
                _androidGameLibraryUtils,
                _appLibrarySystemState,
                _userInteractionModule,
                _speedCalculatorFactory,
                packageName,
                installingObservable,
                appInstallationPulseMonitor,
                appLibraryRecorderWrapper,
                androidUserController,
                androidUserStateFromParent,
                phenotypeFlagsController);
        }
    }

    /// <summary>
    /// A positional record, so two values are equal when the session, app and flag are equal.
    /// </summary>
    private record EmulatorAppInfo(AndroidInstallSession? AppInstallSession, V1.App? App, bool IsPcsAndroidUserStateNull);
}
