/*
 * Listens for in-game purchase requests from the emulator while the emulator controller scope is
 * active, and runs each request as a background operation. Each request is checked in turn: it
 * needs a user, that user's Android scope must be active, and there must be a matching active app
 * session. Then window options are attached and the billing purchase runs inside the user's
 * authenticated account scope, which is canceled if that scope or the app session ends. The
 * early-exit, normal and exception paths each send a completion result back to the emulator once
 * its ready scope is active. Checks that fail before the purchase, and Failure or logged-out
 * results, also record an event and show an error dialog.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GoogleDesktopServices.Billing;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;


namespace Google.Hpe.Service.InGamePurchase {
    /// <summary>
    /// Work is tied to scopes. OperateAsync runs under the emulator controller's activity, and each
    /// purchase runs inside nested Android user and authenticated account scopes, whose
    /// cancellation ends it.
    /// </summary>
    public sealed class InGamePurchaseModule : Module<Visible> {

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IAppSessionModule _appSessionModule;
        private readonly IAndroidUsersModule _androidUsersModule;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IGdsBillingController _gdsBillingController;
        private readonly IDialogService _dialogService;
        private readonly IRecorderModule _recorderModule;
        /// <summary>
        /// Resolved separately for each purchase in ExecutePcsPurchaseAsync; if it cannot be
        /// resolved, the foregrounding step is skipped rather than failing the purchase.
        /// </summary>
        private readonly IResolvable<IKiwiEmulatorModule> _kiwiEmulatorModule;
        private readonly IUser32NativeMethods _user32NativeMethods;



        public InGamePurchaseModule(
            IAppSessionModule appSessionModule,
            IAndroidUsersModule androidUsersModule,
            IEmulatorModule emulatorModule,
            IGdsBillingController gdsBillingController,
            IDialogService dialogService,
            IRecorderModule recorderModule,
            IResolvable<IKiwiEmulatorModule> kiwiEmulatorModule,
            IUser32NativeMethods user32NativeMethods = null)
            : base()
        {
            _appSessionModule = Require.NotNull(appSessionModule);
            _androidUsersModule = Require.NotNull(androidUsersModule);
            _emulatorModule = Require.NotNull(emulatorModule);
            _gdsBillingController = Require.NotNull(gdsBillingController);
            _dialogService = Require.NotNull(dialogService);
            _recorderModule = Require.NotNull(recorderModule);
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            // When no implementation is passed, the shared User32NativeMethodsImpl instance is
            // used for the window-handle and process-id lookups.
            _user32NativeMethods = user32NativeMethods ?? User32NativeMethodsImpl.Instance;

            // Ties OperateAsync to the emulator controller's activity; the token it receives is
            // the only thing that ends the event subscription made there.
            WhenActive(_emulatorModule.Controller).AsyncCall(OperateAsync);
        }

        private async Task OperateAsync(CancellationToken ct) {
            _log.Info($"InGamePurchaseModule activating");

            // Subscribes first and then waits with no time limit until ct is canceled. The empty
            // catch keeps that expected cancellation from surfacing as an error, and the finally
            // unsubscribes so no new purchases start once the scope ends.
            _emulatorModule.LaunchPurchaseRequested += OnLaunchPurchaseRequested;
            try {
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            }
            catch (OperationCanceledException) { }
            finally {
                _emulatorModule.LaunchPurchaseRequested -= OnLaunchPurchaseRequested;
            }
        }

        private void OnLaunchPurchaseRequested(
            object sender,
            SystemEventArgs<Service.V1.LaunchPurchaseRequest> e) {
            // Covers both a null event argument and a null payload; there is nothing to complete,
            // so no completion is sent.
            if (e?.Data == null) {
                _log.Warn($"Received null {nameof(Service.V1.LaunchPurchaseRequest)} event data.");
                return;
            }

            _log.Info($"Handling in-game launch purchase request for item: {e.Data.ItemId}");
            // The handler returns at once, so the event source is not blocked on the purchase. The
            // background task gets a request newly constructed from the event data, and
            // ConfigurePcsPurchaseWindowOptions later modifies that request.
            BackgroundOperations.Add(
                LaunchPcsPurchaseAsync(new Service.V1.LaunchPurchaseRequest(e.Data)));
        }

        private async Task LaunchPcsPurchaseAsync(Service.V1.LaunchPurchaseRequest request) {
            Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult result;
            try {
                // The pre-checks run in a fixed order and each one maps to a result: a missing
                // UserId or a missing token gives ErrorUnknown, an inactive user scope gives
                // ErrorUserNotActive, and no matching session gives ErrorAppSessionInactive. Each
                // check logs, records an event, queues the completion and only then awaits the
                // dialog, so the emulator is not held waiting for the user.
                if (request.UserId == null) {
                    _log.Error($"PCS purchase request ({request.ItemId}) missing UserId.");
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.PurchaseFlowError, null);
                    CompletePcsPurchase(request, Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.ErrorUnknown);
                    await ShowErrorDialogAsync();
                    return;
                }

                var userToken = _androidUsersModule.FindAndroidUserTokenById(request.UserId);
                if (userToken == null) {
                    _log.Error(
                        $"No Android user token found for user id {request.UserId.Id} ({request.ItemId})"
                    );
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.PurchaseFlowError, null);
                    CompletePcsPurchase(request,
                        Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.ErrorUnknown);
                    await ShowErrorDialogAsync();
                    return;
                }

                var userController = _androidUsersModule.GetAndroidUserController(userToken);
                if (!userController.IsActive) {
                    _log.Error(
                        $"Android user scope is not active for user {request.UserId.Id}"
                    );
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.PurchaseFlowError, null);
                    CompletePcsPurchase(request, Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.ErrorUserNotActive);
                    await ShowErrorDialogAsync();
                    return;
                }

                // A null ItemId becomes an empty string, and the ItemId is passed as the package
                // name for the session match.
                var activeAppSession = GetActiveAppSession(request.ItemId ?? "", userToken);
                if (activeAppSession == null) {
                    _log.Error($"No active app session for PCS request {request.ItemId} (user: {request.UserId.Id}).");
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.GdsBillingRequestCanceled, request.ToRecordDetails());
                    CompletePcsPurchase(
                        request, Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.ErrorAppSessionInactive);
                    await ShowErrorDialogAsync();
                    return;
                }

                // Runs before the purchase. Any failure here leaves PurchaseWindowOptions null and
                // the purchase still proceeds.
                ConfigurePcsPurchaseWindowOptions(request, activeAppSession);

                // The outer scope is the Android user; inside it, an inactive authenticated scope
                // returns ErrorUserLoggedOut without calling billing, and otherwise the purchase
                // runs under that scope's token.
                result = await WhenActive(userController)
                    .AsyncReturn(async (androidUserController, ac) => {
                        var authScope = androidUserController.AccountController.GetAuthenticatedScope();
                        if (!authScope.IsActive) {
                            _log.Error($"Authenticated account scope is not active for user {request.UserId.Id}");
                            return Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.ErrorUserLoggedOut;
                        }

                        return await WhenActive(authScope)
                            .AsyncReturn((authAccount, authCt) =>
                                ExecutePcsPurchaseAsync(request, authAccount, activeAppSession, authCt));
                    });
                // The completion is queued before any dialog, for every result the scoped call
                // returns.
                CompletePcsPurchase(request, result);

                // Only these two results show the dialog. Success, Canceled, Timeout, AlreadyOwned
                // and NotAuthorized are reported to the emulator without any user-facing error.
                if (result is Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Failure or
                    Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.ErrorUserLoggedOut) {
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.GdsBillingRequestCanceled, request.ToRecordDetails());
                    await ShowErrorDialogAsync();
                }
            }
            catch (Exception ex) {
                // Any exception here, including a scope ending while WhenActive is awaited, is
                // reported as Failure.
                _log.Error($"Unhandled exception in LaunchPcsPurchaseAsync for {request?.ItemId}: {ex}");
                if (request != null) {
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.GdsBillingRequestCanceled, request.ToRecordDetails());
                    CompletePcsPurchase(
                        request, Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Failure);
                    await ShowErrorDialogAsync();
                }
            }
        }

        private async Task<Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult> ExecutePcsPurchaseAsync(
            Service.V1.LaunchPurchaseRequest request,
            IAuthenticatedAccountController authAccount,
            AppSessionState activeAppSession,
            CancellationToken authCt) {
            // The account id is awaited before the cancellation tokens are combined, so
            // cancellation during this await comes only from the caller's scope handling.
            var accountId = await authAccount.AccountId;
            var sessionCt = GetAppSessionCancellationToken(activeAppSession);
            // With a session token, the linked source cancels when either the account scope or the
            // app session ends. Without one, only authCt applies, and the using disposes the
            // linked source when the method returns.
            using var linked = sessionCt.HasValue
                ? CancellationTokenSource.CreateLinkedTokenSource(authCt, sessionCt.Value)
                : null;

            var ct = linked?.Token ?? authCt;
            try {
                // Request foregrounding permission from Kiwi before launching the purchase flow.
                try {
                    // This step is best-effort: a missing module or a throw is only logged, and
                    // the purchase continues. The call is not given ct.
                    if (Modules.TryResolve<IKiwiEmulatorModule, EmulatorCompatible>(
                            _kiwiEmulatorModule, _kiwiEmulatorModule, out var kiwiEmulatorModule)) {
                        await kiwiEmulatorModule.RequestForegroundingPermissionAsync();
                    }
                    else {
                        _log.Warn($"KiwiEmulatorModule unavailable; skipping foregrounding permission request.");
                    }
                }
                catch (Exception ex) {
                    _log.Warn($"Failed to request foregrounding permission from Kiwi: {ex}");
                }

                var result = await _gdsBillingController.LaunchPurchaseAsync(request, accountId, cancellationToken: ct);

                _log.Info($"PCS purchase request completed with result: {result}");

                return ToServicePurchaseResultProto(result);
            }
            catch (OperationCanceledException ex) when (ct.IsCancellationRequested) {
                // The cause is read from authCt. If the user logged out, authCt is canceled and
                // the reason is UserLoggedOut; if only the session ended, the reason is Unknown.
                // When both are canceled, UserLoggedOut wins.
                var invalidationReason = authCt.IsCancellationRequested
                    ? PurchaseErrorScopeInvalidationReason.UserLoggedOut
                    : PurchaseErrorScopeInvalidationReason.Unknown;
                _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GdsBillingRequestCancelByScope, (int)invalidationReason, request.ToRecordDetails());
                _log.Info($"PCS launch purchase request canceled: {ex}");
                return Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Canceled;
            }
            catch (Exception ex) {
                _log.Error($"PCS launch purchase request failed: {ex}");
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.GdsBillingRequestCanceled, request.ToRecordDetails());
                return Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Failure;
            }
        }

        /// <summary>
        /// The dialog is bound to ModuleShutdownToken and any exception is swallowed, so showing an
        /// error never throws into the purchase flow.
        /// </summary>
        private async Task ShowErrorDialogAsync() {
            try {
                await _dialogService.ShowThemedDialogAsync(
                    new DialogModel {
                        Header = StringResources.GenericErrorWithErrorCodeTitle,
                        Body = StringResources.LaunchPurchaseErrorText,
                        PrimaryAction = StringResources.GenericYesButtonText
                    },
                    ModuleShutdownToken
                );
            }
            catch (Exception ex) {
                _log.Warn($"Failed to show error dialog: {ex}");
            }
        }

        private AppSessionState GetActiveAppSession(string packageName, AndroidUserToken userToken) {
            try {
                // Takes the first session whose package name and user token both match and which
                // is active; if none matches, or the lookup throws, the result is null and the
                // caller reports ErrorAppSessionInactive.
                return _appSessionModule.ObservableAppSessionModuleState.GetCurrentState().AppSessions()
                    .FirstOrDefault(s => s.PackageName == packageName &&
                                         s.AndroidUserToken == userToken &&
                                         s.IsActive());
            }
            catch (Exception ex) {
                _log.Warn($"Failed to get active app session for {packageName}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Gets a cancellation token that is canceled when the app session is invalidated.
        /// </summary>
        private CancellationToken? GetAppSessionCancellationToken(AppSessionState activeAppSession) {
            // Returns null when the scope is inactive or the lookup throws; the purchase then
            // relies on the account token alone.
            try {
                var appSessionKey = new AppSessionKey(activeAppSession.PackageName, activeAppSession.AndroidUserToken);
                var appSessionScope = _appSessionModule.GetAppSessionScope(appSessionKey);
                if (appSessionScope.IsActive) {
                    return appSessionScope.InvalidationToken;
                }
            }
            catch (Exception ex) {
                _log.Warn($"Failed to get app session cancellation token: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Configures Window options so the correct foreground/focus window is used for rendering the
        /// purchase dialog view within the host window.
        /// </summary>
        private void ConfigurePcsPurchaseWindowOptions(
            Service.V1.LaunchPurchaseRequest request,
            AppSessionState activeAppSession) {

            try {
                // Cleared first so that every early return below leaves the request without window
                // options.
                request.PurchaseWindowOptions = null;

                // Get the window handle
                if (activeAppSession?.SurfaceState?.HostDisplayId is not { } displayId || displayId == 0) {
                    return;
                }

                // The host display id is reinterpreted directly as a native window handle.
                var hwnd = (nint)displayId;

                // Somehow KiwiEngine consumer is providing child window handle as host hwnd so need to get the ancestor.
                var ancestor = _user32NativeMethods.GetAncestor(hwnd, NativeMethods.GA.ROOTOWNER);
                // The ROOTOWNER lookup is tried first, then ROOT. If both return zero, the
                // original handle is kept; for example, a zero result from both keeps the handle
                // taken from the display id unchanged.
                if (ancestor == IntPtr.Zero) {
                    ancestor = _user32NativeMethods.GetAncestor(hwnd, NativeMethods.GA.ROOT);
                }

                if (ancestor != IntPtr.Zero) {
                    displayId = (long)ancestor;
                }

                // Get process ID from window handle
                _user32NativeMethods.GetWindowThreadProcessId((IntPtr)displayId, out var pid);
                // A handle with no owning process yields a pid of zero; the options stay null and
                // the purchase proceeds without them.
                if (pid <= 0) {
                    _log.Warn($"Failed to get valid process id for window handle {displayId}");
                    return;
                }

                // Set window options for the purchase dialog window creation
                var purchaseWindowOptions = new Service.V1.PurchaseWindowOptions {
                    SourceWindowHandle = displayId,
                    SourcePid = pid
                };

                request.PurchaseWindowOptions = purchaseWindowOptions;
                _log.Info($"Configured window options for {request.ItemId}: HWND={displayId}, PID={pid}");
            }
            catch (Exception ex) {
                _log.Warn($"Failed to configure window options for PCS purchase {request.ItemId}: {ex}");
            }
        }

        private void CompletePcsPurchase(
            Service.V1.LaunchPurchaseRequest request,
            Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult purchaseResult) {
            // The completion always asks for no post-purchase action and carries the item id and
            // type from the original request.
            var completeRequest = new Service.V1.ProcessPurchaseCompletionRequest {
                ItemId = request.ItemId,
                ItemType = request.ItemType,
                PurchaseResult = purchaseResult,
                PostPurchaseAction = Service.V1.ProcessPurchaseCompletionRequest.Types.PostPurchaseAction.NoAction
            };

            // UserId is left unset when the request has none, such as on the missing-UserId path.
            if (request.UserId != null) {
                completeRequest.UserId = request.UserId;
            }

            // Queued in the background so callers can go on to show dialogs without waiting for
            // the emulator.
            BackgroundOperations.Add(
                NotifyEmulatorPurchaseCompletionAsync(completeRequest));
        }

        private async Task NotifyEmulatorPurchaseCompletionAsync(
            Service.V1.ProcessPurchaseCompletionRequest request) {
            try {
                // Waits for the emulator controller and then its ready scope before sending.
                // Cancellation is logged at info level and other errors at error level; the send
                // is not retried.
                var processed = await WhenActive(_emulatorModule.Controller)
                    .AsyncReturn(async (c, a) => await WhenActive(c.GetEmulatorReadyScope())
                        .AsyncReturn((readyController, ctx) => {
                            return readyController.ProcessPurchaseCompletionAsync(request);
                        }));
                _log.Info($"ProcessPurchaseCompletion sent to PCS: {processed}");
            }
            catch (OperationCanceledException ex) {
                _log.Info($"Emulator inactive or shutting down during ProcessPurchaseCompletion: {ex}");
            }
            catch (Exception ex) {
                _log.Error($"Failed to send ProcessPurchaseCompletion to PCS: {ex}");
            }
        }

        private static Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult
            ToServicePurchaseResultProto(LaunchPurchaseResult result) {
            // Any launch result not listed here, including values added later, maps to Failure.
            return result switch {
                LaunchPurchaseResult.Success =>
                    Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Success,
                LaunchPurchaseResult.Timeout =>
                    Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Timeout,
                LaunchPurchaseResult.Canceled =>
                    Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Canceled,
                LaunchPurchaseResult.AlreadyOwned =>
                    Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.AlreadyOwned,
                LaunchPurchaseResult.NotAuthorized =>
                    Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.NotAuthorized,
                _ => Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult.Failure,
            };
        }
    }
}
