/*
 * Runs one user-requested uninstall of an Android package and reports how it ended. The
 * per-uninstall state lives in the UserInitiatedUninstall observable, which the scope both reads
 * and mutates. The observer watches the parent's Android user state for this package's uninstall
 * session and installed-app entry, moving the status through UninstallingInBackground to Finished.
 * Failures, emulator shutdowns and exceptions are logged to the recorder wrapper and may show an
 * error dialog. Every exit sets a ReturnContext and invalidates the scope, and OnInvalidated then
 * settles the user interaction and hands control back to the parent.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using Google.Hpe.Service;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Interaction;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Utils;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google_Play_Games_Logging = Google.Play.Games.Logging;

namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes
{
    public partial class AndroidAppUninstallScope : Scope
    {
        /// <summary>
        /// Shared by all instances; TraceWithPrefix adds the package name so lines from concurrent
        /// uninstalls can be told apart.
        /// </summary>
        private static readonly Google_Play_Games_Logging.Logger _log = Google_Play_Games_Logging.Logger.ForEnclosingType();

        /// <summary>
        /// Why the scope gave control back, sent to the parent inside ReturnContext. Aliases share
        /// a value: ExceptionOccurred and UninstallDropped are both 5, so a switch cannot list both
        /// as separate cases.
        /// </summary>
        internal enum ReturnReason
        {
            Unknown = 0,
            UninstallSuccessful,
            UninstallRequestNotSent,
            EmulatorShutdown,
            ExternallyInvalidated,
            UninstallDropped,
            ExceptionOccurred = UninstallDropped,

            // Intentional legacy aliases
            UninstallFailed = UninstallRequestNotSent,
            ServiceShutdown = EmulatorShutdown,
        }

        /// <summary>
        /// Built by ReturnControlToParent or, as a fallback, in OnInvalidated, then handed to the
        /// uninstall observable when the scope is invalidated.
        /// </summary>
        internal record ReturnContext(ReturnReason Reason);
        /// <summary>
        /// One projected snapshot of the user state: this package's uninstall session and its
        /// installed-app entry, either of which may be null.
        /// </summary>
        internal record EmulatorUpdate(AndroidUninstallSession? UninstallSession, V1.App? InstalledApp);

        /// <summary>
        /// Holds the uninstall request; PackageName and LibraryApp.Title are read from it, and
        /// Status and AndroidUninstallSession are written back to it.
        /// </summary>
        private readonly MutableProtoObservable<UserInitiatedUninstall>
            _uninstallObservable;

        private readonly IDialogService _dialogServiceRef;
        private readonly IUserSettingsModule _userSettingsModule;
        private readonly IAndroidUserController _androidUserController;
        private readonly IAsyncObservable<AndroidUsersState.Types.AndroidUser>
            _androidUserStateFromParent;

        private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;

        private readonly IUserInteractionModule _userInteractionModule;

        /// <summary>
        /// Id of the interaction opened by ReportUninstallAttempt; null means OnInvalidated has no
        /// interaction to complete or fail.
        /// </summary>
        private Guid? _interactionId;
        /// <summary>
        /// Set only by LogUninstallFailure, and used as the reason when the interaction is failed.
        /// </summary>
        private InteractionFailureReason? _interactionFailureReason;

        /// <summary>
        /// Read once in the constructor, so later changes to LibraryApp in the observable do not
        /// change which package is matched.
        /// </summary>
        private string PackageName { get; }

        [AutoFactory(FactoryBaseType=typeof(IAndroidAppSubscopeFactory.IUninstallingScopeFactory))]
        public AndroidAppUninstallScope(
            [Injected] IDialogService dialogServiceRef,
            [Injected] IUserSettingsModule userSettingsModule,
            [Injected] IUserInteractionModule userInteractionModule,
            MutableProtoObservable<UserInitiatedUninstall> uninstallObservable,
            IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
            IAndroidUserController androidUserController,
            IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent,
            IPhenotypeFlagsController phenotypeFlagsController)
        {
            _uninstallObservable = Require.NotNull(uninstallObservable);
            _dialogServiceRef = Require.NotNull(dialogServiceRef);
            _appLibraryRecorderWrapper = Require.NotNull(appLibraryRecorderWrapper);
            _userSettingsModule = Require.NotNull(userSettingsModule);
            _androidUserController = Require.NotNull(androidUserController);
            _androidUserStateFromParent = Require.NotNull(androidUserStateFromParent);
            _userInteractionModule = Require.NotNull(userInteractionModule);
            _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);

            // Requires the observable's current state to already carry a LibraryApp with the
            // package name.
            PackageName = _uninstallObservable.GetCurrentState().LibraryApp.PackageName;
        }
        /// <summary>
        /// Null until OnActivatingAsync has run; the success branch of the observer calls it, so
        /// activation must finish first.
        /// </summary>
        private IUserSettingsController _userSettingsController;

        /// <summary>
        /// Registers the user settings controller as a guardian of this scope and keeps the
        /// returned controller for the success branch.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            _userSettingsController =
                await AddGuardiansAsync(_userSettingsModule.Controller);
        }

        /// <summary>
        /// Replaces only Status; the change is made inside a Mutation that is disposed when the
        /// using block ends.
        /// </summary>
        private void UpdateStatusAndNotify(
            UserInitiatedUninstall.Types.Status newStatus)
        {
            using (Mutation mutation = _uninstallObservable.Mutate(out UserInitiatedUninstall uninstall))
            {
                uninstall.Status = newStatus;
            }
        }

        /// <summary>
        /// Only writes when the session differs by Object.Equals, so an equal session is never
        /// assigned again.
        /// </summary>
        private void UpdateAndroidUninstallSessionIfNeeded(AndroidUninstallSession uninstallSession)
        {
            using (Mutation mutation = _uninstallObservable.Mutate(out UserInitiatedUninstall uninstall))
            {

                if (!Object.Equals(uninstallSession, uninstall.AndroidUninstallSession))
                {
                    uninstall.AndroidUninstallSession = uninstallSession;
                }
            }
        }

        /// <summary>
        /// Projects each user state onto this package's uninstall session and installed app,
        /// matching by PackageName; any null along the path yields a null field.
        /// </summary>
        private async Task ObserveAndroidUserStateAsync()
        {
            await ObserveStateChangeAsync(
                _androidUserStateFromParent,
                state => new EmulatorUpdate(
                    state?.PcsAndroidUserState?.AndroidUninstallSessions?.UninstallSessions?.FirstOrDefault(
                        session => session.PackageName == PackageName),
                    state?.PcsAndroidUserState?.Apps?.InstalledApps?.FirstOrDefault(
                        app => app.PackageName.Equals(PackageName))));
        }

        /// <summary>
        /// Drives the whole uninstall from state changes until the scope is invalidated or an
        /// outcome is reached. The first emission is the state that already existed and is skipped.
        /// A missing session ends the scope as dropped unless the request is still in the initial
        /// Uninstalling phase. A finished session ends it as success or failure.
        /// </summary>
        private async Task ObserveStateChangeAsync<T>(
            IAsyncObservable<T> state,
            Func<T, EmulatorUpdate> fieldSelector)
        {
            bool processingInitialStateSkipped = false;
            // Remembers a Success session so it can stand in when a later update no longer lists
            // it. Example: update A has session Success with the app still installed, so the loop
            // continues; update B has no session and no app, so the remembered session is used and
            // success is reported.
            AndroidUninstallSession? successfulUninstallSession = null;

            try
            {
                // Cancelled through InvalidationToken, which ends the loop with
                // OperationCanceledException once the scope is invalidated.
                await foreach (EmulatorUpdate emulatorUpdate in state.AllChangesOfAsync(
                                   fieldSelector, cancellationToken: InvalidationToken))
                {
                    if (!processingInitialStateSkipped)
                    {
                        // Skip the initial state
                        processingInitialStateSkipped = true;
                        continue;
                    }

                    AndroidUninstallSession? uninstallSession =
                        emulatorUpdate.UninstallSession ?? successfulUninstallSession;

                    // No session and none remembered: still Uninstalling means the request may not
                    // have reached the device yet, so the loop waits; any other status means a
                    // session existed and has vanished.
                    if (uninstallSession is not { } nonNullUninstallSession)
                    {
                        if (_uninstallObservable.GetCurrentState().Status !=
                            UserInitiatedUninstall.Types.Status.Uninstalling)
                        {
                            LogUninstallFailure(
                                UninstallFailureReasonWrapper.Types.UninstallFailureReason
                                    .UninstallDropped);
                            ReturnControlToParent(ReturnReason.UninstallDropped);
                            return;
                        }

                        continue;
                    }

                    // Mirrors the latest session into the observable before acting on it, so
                    // listeners see the final Finished state as well.
                    UpdateAndroidUninstallSessionIfNeeded(nonNullUninstallSession);

                    if (nonNullUninstallSession.IsFinished())
                    {
                        AndroidUninstallSession.Types.Finished.Types.Result result =
                            nonNullUninstallSession.Finished.Result;
                        ReturnReason returnReason;
                        if (result ==
                            AndroidUninstallSession.Types.Finished.Types.Result.Success)
                        {
                            successfulUninstallSession = nonNullUninstallSession;
                            // Likely a redundant state transitions such as:
                            // session Success -> session finished -> app removed
                            // In case we observe redundant transition, wait until installed app is
                            // updated
                            if (emulatorUpdate.InstalledApp is not null)
                            {
                                // Success is only declared once the installed-app entry is gone,
                                // so a later update must still arrive.
                                continue;
                            }

                            _log.Info(
                                $"Package {PackageName} has been uninstalled");

                            // Order matters: LogUninstallSuccess clears _needEndEvent, so
                            // OnInvalidated will not log an extra UnknownError failure.
                            LogUninstallSuccess();
                            UpdateStatusAndNotify(UserInitiatedUninstall.Types.Status.Finished);
                            returnReason = ReturnReason.UninstallSuccessful;
                            // Asks the user settings controller to remove the stored game setting
                            // for the package now that it is gone.
                            _userSettingsController.ProcessChangeUserSettingsRequest(
                                new ChangeUserSettingsRequest
                                {
                                    UserSettings =
                                    {
                                        new ChangeUserSettingsRequest.Types.UserSetting()
                                        {
                                            GameSetting = new GameSetting
                                            {
                                                PackageName = PackageName,
                                                Remove = true
                                            }
                                        }
                                    }
                                });
                        }
                        else
                        {
                            // Also sets _interactionFailureReason, which OnInvalidated uses to
                            // fail the interaction.
                            LogUninstallFailure(MapUninstallFailureReason(result));
                            TraceWithPrefix(
                                $"uninstall error. Finished with result {result}.");
                            returnReason = ReturnReason.UninstallRequestNotSent;
                        }

                        ReturnControlToParent(returnReason);
                        return;
                    }

                    // First non-finished session seen while still Uninstalling moves the status to
                    // UninstallingInBackground; later updates see the new status and skip this.
                    if (_uninstallObservable.GetCurrentState().Status ==
                        UserInitiatedUninstall.Types.Status.Uninstalling)
                    {
                        _log.Info(
                            $"Package {PackageName} is uninstalling");

                        UpdateStatusAndNotify(
                            UserInitiatedUninstall.Types.Status.UninstallingInBackground);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when the scope is invalidated, so only an info line is written and no
                // return reason is set here.
                _log.Info(
                    $"Done observing uninstall sessions for {PackageName}");
            }
            catch (Exception e)
            {
                _log.Error(
                    $"Unexpected exception observing uninstall sessions for {PackageName}: {e}");
                // Any other error ends the scope as dropped; OnInvalidated then supplies the
                // return context.
                ReturnControlToParent(ReturnReason.UninstallDropped);
            }
        }

        /// <summary>
        /// Handles an uninstall request the emulator rejected. If a session already exists on the
        /// device the rejection is ignored and the observer decides the outcome.
        /// </summary>
        private void ProcessUninstallRequestFailure(EmulatorRequestResult result)
        {
            UserInitiatedUninstall currentUninstallState = _uninstallObservable.GetCurrentState();
            if (currentUninstallState.AndroidUninstallSession is not null)
            {
                return;
            }

            // Data-wipe reasons record the emulator reason, which then becomes the interaction
            // failure reason, and show no error dialog here.
            if (IsDataWipeDialogEnabled(result.Failure.Reason))
            {
                LogUninstallFailure(UninstallFailureReasonWrapper.Types.UninstallFailureReason
                                        .EmulatorReturnedApiError,
                                    result.Failure.Reason);
                return;
            }

            LogUninstallFailure(UninstallFailureReasonWrapper.Types.UninstallFailureReason
                                    .EmulatorReturnedApiError);
            string dialogTitle = StringResources.GameUninstallErrorTitle,
                dialogMessage = StringResources.GameUninstallErrorText;

            // Low memory swaps in the emulator low-memory dialog text in place of the generic
            // uninstall error.
            if (result.Failure.Reason == EmulatorRequestResult.Types.Failure.Types.Reason.LowMemory)
            {
                dialogTitle = StringResources.EmulatorCantStartLowMemoryDialogTitle;
                dialogMessage = StringResources.EmulatorCantStartLowMemoryDialogText;
            }

            // The message text has a {GAME_TITLE} placeholder that is filled with the library app
            // title.
            AppLibraryDialogHelper.ShowErrorDialog(
                _dialogServiceRef, dialogTitle,
                dialogMessage.Replace("{GAME_TITLE}", currentUninstallState.LibraryApp.Title));
        }

        /// <summary>
        /// Fallback for failures with no known cause: logs UnknownError, which also sets the
        /// interaction failure reason, and shows the generic uninstall error dialog.
        /// </summary>
        private void ProcessUnknownFailure()
        {
            LogUninstallFailure(UninstallFailureReasonWrapper.Types.UninstallFailureReason
                                    .UnknownError);
            AppLibraryDialogHelper.ShowErrorDialog(
                _dialogServiceRef, StringResources.GameUninstallErrorTitle,
                StringResources.GameUninstallErrorText.Replace(
                    "{GAME_TITLE}", _uninstallObservable.GetCurrentState().LibraryApp.Title));
        }

        /// <summary>
        /// Called when the emulator stops while this scope is active. Data-wipe stopping reasons
        /// fail the interaction at once and leave the scope running. Otherwise the failure is
        /// logged, a dialog is shown only for an unhealthy stop during Uninstalling, the status is
        /// reset, and the scope ends with EmulatorShutdown.
        /// </summary>
        internal void TerminateInFlightUninstallDueToEmulatorShutDown(
            EmulatorStoppingReason? stoppingReason = null)
        {
            // Stopping reasons that map to a data-wipe failure reason fail the uninstall with that
            // reason, for the data wipe dialog, and return before the status is reset or control
            // goes back to the parent.
            if (stoppingReason != null && IsDataWipeDialogEnabled(
                    Google.Hpe.Service.Emulator.EmulatorRequestResult.StoppingReasonToFailureReason(
                        stoppingReason.KiwiStoppingReason)))
            {
                LogUninstallFailure(UninstallFailureReasonWrapper.Types.UninstallFailureReason.EmulatorReturnedApiError,
                    EmulatorRequestResult.StoppingReasonToFailureReason(stoppingReason.KiwiStoppingReason));
                if (_interactionId is { } interactionId)
                {
                    // The value is non-null here because the LogUninstallFailure call just above,
                    // given an emulator reason, has set it.
                    _userInteractionModule.FailGameUninstall(interactionId, _interactionFailureReason!.Value);
                }

                return;
            }

            UserInitiatedUninstall currentUninstallState =
                _uninstallObservable.GetCurrentState();
            // If unhealthy shutdown happened due to an uninstallation in progress, show an error
            // dialog and reject the installation.
            if (stoppingReason is not null &&
                stoppingReason.KiwiStoppingReason.IsUnhealthyStoppingReason() &&
                currentUninstallState.Status == UserInitiatedUninstall.Types.Status.Uninstalling)
            {
                // Calls the recorder directly instead of the private LogUninstallFailure, so
                // _needEndEvent and _interactionFailureReason keep their current values.
                _appLibraryRecorderWrapper.LogUninstallFailure(
                    UninstallFailureReasonWrapper.Types.UninstallFailureReason
                        .UnknownUninstallFailureReason,
                    PackageName);
                TraceWithPrefix("Uninstall error due to emulator crash on attempt.");
                AppLibraryDialogHelper.ShowErrorDialog(
                    _dialogServiceRef, StringResources.GameUninstallErrorTitle,
                    StringResources.GameUninstallErrorText.Replace(
                        "{GAME_TITLE}", currentUninstallState.LibraryApp.Title));
            }
            else
            {
                _appLibraryRecorderWrapper.LogUninstallFailure(
                    UninstallFailureReasonWrapper.Types.UninstallFailureReason
                        .ServiceShutdown,
                    PackageName);
            }

            // Return UserInitiatedUninstall to the initial uninstall request state regardless of
            // stopping Reason for simplicity because it's likely for uninstallation requests sent
            // from updater during emulator stop to be lost.
            using (Mutation mutation =
                   _uninstallObservable.Mutate(out UserInitiatedUninstall uninstallInProgress))
            {
                uninstallInProgress.Status = UserInitiatedUninstall.Types.Status.Unknown;
            }

            // Sets EmulatorShutdown before invalidating; OnInvalidated keeps it because its ??=
            // only fills an empty context.
            ReturnControlToParent(ReturnReason.EmulatorShutdown);
        }

        /// <summary>
        /// Converts a finished session result into the failure reason the recorder uses. Example:
        /// PackageNotAvailable maps to PackageNotAvailable, UninstallationNotStarted maps to
        /// NotInstalled, and any result not listed, such as an unexpected value, maps to
        /// UnknownError.
        /// </summary>
        private UninstallFailureReasonWrapper.Types.UninstallFailureReason MapUninstallFailureReason
            (AndroidUninstallSession.Types.Finished.Types.Result result)
        {
            return result switch
                {
                    AndroidUninstallSession.Types.Finished.Types.Result.UninstallationNotStarted =>
                    UninstallFailureReasonWrapper.Types.UninstallFailureReason.NotInstalled,
                    AndroidUninstallSession.Types.Finished.Types.Result.PackageNotAvailable =>
                    UninstallFailureReasonWrapper.Types.UninstallFailureReason.PackageNotAvailable,
                    AndroidUninstallSession.Types.Finished.Types.Result
                        .ParentalControlsRestriction =>
                    UninstallFailureReasonWrapper.Types.UninstallFailureReason
                        .ParentalControlsRestriction,
                    _ => UninstallFailureReasonWrapper.Types.UninstallFailureReason.UnknownError
                };
        }

        private void TraceWithPrefix(string message)
        {
            _log.Info($"({PackageName}): {message}");
        }

        /// <summary>
        /// Marks that an attempt is open, so if neither success nor failure is logged before
        /// invalidation, OnInvalidated records UnknownError.
        /// </summary>
        private void LogUninstallAttempt()
        {
            _needEndEvent = true;
            _appLibraryRecorderWrapper.LogUninstallAttempt(PackageName);
        }

        private void LogUninstallSuccess()
        {
            _needEndEvent = false;
            _appLibraryRecorderWrapper.LogUninstallSuccess(PackageName);
        }

        private bool _needEndEvent;

        /// <summary>
        /// Records a failure and derives the interaction failure reason. A given emulator reason
        /// takes precedence over the uninstall reason, so the same uninstall reason can lead to
        /// different interaction reasons.
        /// </summary>
        private void LogUninstallFailure(
            UninstallFailureReasonWrapper.Types.UninstallFailureReason uninstallFailureReason,
            EmulatorRequestResult.Types.Failure.Types.Reason? emulatorFailureReason = null)
        {
            if (emulatorFailureReason.HasValue)
            {
                _interactionFailureReason =
                    Google.Hpe.Service.Emulator.InteractionFailureReasonConverter.ToInteractionFailureReason(
                        emulatorFailureReason!.Value);
            }
            else
            {
                _interactionFailureReason =
                    InteractionFailureReasonConverter.ToInteractionFailureReason(
                        uninstallFailureReason);
            }

            // Clearing the flag means OnInvalidated will not log a second failure for the same
            // attempt.
            _needEndEvent = false;
            _appLibraryRecorderWrapper.LogUninstallFailure(uninstallFailureReason, PackageName);
        }

        /// <summary>
        /// The context must be set before Invalidate so OnInvalidated sees this reason and does not
        /// fall back to ExternallyInvalidated.
        /// </summary>
        private void ReturnControlToParent(ReturnReason reason)
        {
            _returnContext = new ReturnContext(reason);
            Invalidate();
        }

        private ReturnContext? _returnContext;

        /// <summary>
        /// True only when the feature flag is on and the reason is one of the three storage or
        /// incompatibility reasons; with a null flags controller it is false.
        /// </summary>
        private bool IsDataWipeDialogEnabled(
            EmulatorRequestResult.Types.Failure.Types.Reason failureReason)
        {
            if (_phenotypeFlagsController == null)
            {
                return false;
            }

            bool enableDataWipeDialog =
                _phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog;
            if (enableDataWipeDialog)
            {
                switch (failureReason)
                {
                    case EmulatorRequestResult.Types.Failure.Types.Reason.TooSmallStorageForWarner:
                    case EmulatorRequestResult.Types.Failure.Types.Reason.InstallFailedInsufficientStorage:
                    case EmulatorRequestResult.Types.Failure.Types.Reason.UpdateIncompatible:
                        enableDataWipeDialog = true;
                        break;
                    default:
                        enableDataWipeDialog = false;
                        break;
                }
            }

            return enableDataWipeDialog;
        }

        /// <summary>
        /// Opens a new user interaction for this package. Any interaction already open is failed as
        /// OverwrittenByNewInteraction first, so at most one stays open per scope.
        /// </summary>
        private void ReportUninstallAttempt()
        {
            if (_interactionId is { } interactionId)
            {
                _userInteractionModule.FailGameUninstall(interactionId,
                                                         InteractionFailureReason
                                                             .OverwrittenByNewInteraction);
            }

            interactionId = Guid.NewGuid();
            _interactionId = interactionId;
            _userInteractionModule.StartGameUninstall(PackageName, interactionId);
        }

        /// <summary>
        /// Final step for every exit path. A reason set earlier is kept, falling back to
        /// ExternallyInvalidated; an AppShutdownReason invalidation overrides either with
        /// EmulatorShutdown.
        /// </summary>
        protected override void OnInvalidated()
        {
            _returnContext ??= new ReturnContext(ReturnReason.ExternallyInvalidated);
            if (FindInvalidationReason() is AppShutdownReason)
            {
                _returnContext = new ReturnContext(ReturnReason.EmulatorShutdown);
                _log.Info("Service is shutting down");
            }

            // An attempt that was started but never ended is closed as UnknownError, which also
            // gives the interaction a failure reason.
            if (_needEndEvent)
            {
                LogUninstallFailure(
                    UninstallFailureReasonWrapper.Types.UninstallFailureReason.UnknownError);
            }

            // Success completes the interaction; otherwise it is failed only if a failure reason
            // was recorded, and left as is when none was.
            if (_interactionId is { } interactionId)
            {
                if (_returnContext.Reason == ReturnReason.UninstallSuccessful)
                {
                    _userInteractionModule.CompleteGameUninstall(interactionId);
                }
                else if (_interactionFailureReason is { } interactionFailureReason)
                {
                    _userInteractionModule.FailGameUninstall(interactionId,
                                                             interactionFailureReason);
                }
            }

            _log.Info(
                $"OnInvalidated for {PackageName} with return reason {_returnContext.Reason}");
            // Passes the return context to the parent through the uninstall observable, using the
            // default ReturnControlMode.
            _uninstallObservable.ReturnControlToParent(default(ReturnControlMode), _returnContext);
        }

        /// <summary>
        /// Holds the three injected services and combines them with the per-uninstall arguments,
        /// passing all eight to the constructor in its parameter order.
        /// </summary>
        public class Factory : IAndroidAppSubscopeFactory.IUninstallingScopeFactory
        {
            private readonly IDialogService _dialogServiceRef;
            private readonly IUserSettingsModule _userSettingsModule;
            private readonly IUserInteractionModule _userInteractionModule;

            public Factory(IDialogService dialogServiceRef,
                           IUserSettingsModule userSettingsModule,
                           IUserInteractionModule userInteractionModule)
            {
                _dialogServiceRef = dialogServiceRef;
                _userSettingsModule = userSettingsModule;
                _userInteractionModule = userInteractionModule;
            }

            public AndroidAppUninstallScope Create(
                MutableProtoObservable<UserInitiatedUninstall> uninstallObservable,
                IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
                IAndroidUserController androidUserController,
                IAsyncObservable<AndroidUsersState.Types.AndroidUser>
                    androidUserStateFromParent,
                IPhenotypeFlagsController phenotypeFlagsController)
                => new(_dialogServiceRef, _userSettingsModule, _userInteractionModule,
                       uninstallObservable, appLibraryRecorderWrapper, androidUserController,
                       androidUserStateFromParent, phenotypeFlagsController);
        }
    }
}
