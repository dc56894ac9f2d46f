using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Errors;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Client;

/// <summary>
/// Initializes the account credentials after the client is started.
/// </summary>
public class ClientAccountInitializer : IClientAccountInitializer
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    private static readonly TimeSpan _checkForNetworkTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan _authenticationTimeout = TimeSpan.FromSeconds(60);
    private readonly IAccountsModule _accountsModule;
    private readonly Stopwatch _clientStartupTimer;
    private readonly IClientProcessInvalidationHelper _clientProcessInvalidationHelper;
    private readonly IDelayer _delayer;
    private readonly IDialogService _dialogService;
    private readonly IIpcDispatcher<Datagram> _ipcDispatcher;
    private readonly IMetricsAttributionModule _metricsAttributionModule;
    private readonly IRecorderModule _recorderModule;
    private readonly RuntimeSettings.IRuntimeSettingsModule _runtimeSettingsModule;
    private readonly ISystemEventsListener _systemEventsListener;

    [AutoFactory(ReturnType = typeof(IClientAccountInitializer), FactoryBaseType = typeof(IClientAccountInitializer.IFactory))]
    private ClientAccountInitializer(
        [Injected] IAccountsModule accountsModule,
        [Injected] IDelayer delayer,
        [Injected] IDialogService dialogService,
        [Injected] IMetricsAttributionModule metricsAttributionModule,
        [Injected] IRecorderModule recorderModule,
        [Injected] RuntimeSettings.IRuntimeSettingsModule runtimeSettingsModule,
        [Injected] ISystemEventsListener systemEventsListener,
        IClientProcessInvalidationHelper clientProcessInvalidationHelper,
        Stopwatch clientStartupTimer,
        IIpcDispatcher<Datagram> ipcDispatcher)
    {
        _accountsModule = Require.NotNull(accountsModule);
        _clientProcessInvalidationHelper = Require.NotNull(clientProcessInvalidationHelper);
        _clientStartupTimer = Require.NotNull(clientStartupTimer);
        _delayer = Require.NotNull(delayer);
        _dialogService = Require.NotNull(dialogService);
        _ipcDispatcher = Require.NotNull(ipcDispatcher);
        _metricsAttributionModule = Require.NotNull(metricsAttributionModule);
        _recorderModule = Require.NotNull(recorderModule);
        _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
        _systemEventsListener = Require.NotNull(systemEventsListener);
    }

    public async Task<bool> OpenSignInPageAndWaitForLoginRequestAsync(CancellationToken cancelToken)
    {
        _log.Info($"Opening sign-in page");
        // Deferred login occurs when the client is started with no user logged in, and the user from the most-recently-launched
        // game does not have an account available for use.
        // In this flow, the user must use the account switcher to select a different account, which starts a new hypervisor
        // instance and a new client process.
        // The new client process should attempt to deep link to the most-recently-launched game, but if it can't (because the
        // user account is not started or signed-in) it will need to remain open and ask the user to log in with another account.
        // To achieve this, we keep the login page open and wait for a login request from the client.
        // When the client receives that login request, it opens the same OAuth flow that's used in the normal case when the user
        // taps the sign-in button manually.
        var accountSignInTask = new TaskCompletionSource<bool>();
        // The handler is registered before the sign-in page is requested, so a login request that
        // comes back quickly is not missed. It is disposed in finally whichever way the wait ends.
        var loginIpcManager = new IpcRequestHandlerManager<Datagram>(_ipcDispatcher);
        loginIpcManager.RegisterRequestHandler<FstLoginRequest, EmptyResponse>(IpcMethods.FstLogin,
            (request, responder) =>
            {
                _log.Info($"Received login request");
                responder.Respond(new EmptyResponse());
                // TrySetResult is used because the client may send more than one login request.
                // Only the first one completes the wait, and later ones are still answered.
                accountSignInTask.TrySetResult(true);
            });
        SendClientNavigateRequest(new ClientNavigateRequest { SignIn = new ClientNavigateRequest.Types.SignIn() });
        try
        {
            // Cancellation is reported as false rather than thrown. Only
            // OperationCanceledException is caught, so other failures still reach the caller.
            await accountSignInTask.WaitAsOwnerAsync(cancelToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Canceled before user sent login request.");
            return false;
        }
        finally
        {
            loginIpcManager.Dispose();
        }
    }

    public async Task<bool> EnsureAuthenticatedOnboardedClientAsync(IAccountController accountController,
        Action postAuthenticationNavigationCallback, CancellationToken cancelToken)
    {
        var authenticatedAccountScope = AuthenticateAccountIfNeeded(accountController, cancelToken);
        try
        {
            // This token is canceled either by the caller or by the authenticated scope being
            // invalidated, for example through sign-out or an account switch. Either one ends the
            // token and onboarding loop with OperationCanceledException.
            using var accessTokenSubscriptionCancelToken =
                LinkedCancellationToken.Create(cancelToken, authenticatedAccountScope.InvalidationToken);
            await AuthenticateOnboardedAccountWithClientAsync(accountController, postAuthenticationNavigationCallback,
                accessTokenSubscriptionCancelToken.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            _log.Warn($"Authentication and onboarding canceled before completion");
            // A cancel caused by the user signing in with another account restarts the client
            // process under the new account scope. Any other cancel just returns false.
            if (authenticatedAccountScope.FindInvalidationReason() is SignedInWithDifferentAccountReason
                {
                    NextAccountScope: { } nextAccountScope
                })
            {
                _clientProcessInvalidationHelper.Restart(nextAccountScope, accountController.Email);
            }
        }
        return false;
    }

    private Scoped<IAuthenticatedAccountController> AuthenticateAccountIfNeeded(
        IAccountController accountController, CancellationToken cancelToken)
    {
        if (accountController.IsAuthenticated)
        {
            _log.Info($"Account is authenticated");
            var auth = accountController.GetAuthenticatedScope();
            // Client won't cancel onboarding if the (already valid) access token becomes null, which can happen when
            // it is unauthenticated, so watch for that (mostly in the case that we didn't have to re-authenticate).
            EnsureAccessTokenBeforeTimeoutOrStopClientAsync(accountController.PreviewAccessToken(), auth,
                cancelToken);
            return auth;
        }
        // Re-authentication restarts sign-in, so a pending continuation deep link is cleared here.
        // This happens only for accounts that were already onboarded, so an un-onboarded account
        // keeps its deep link for after onboarding.
        if (accountController.IsOnboarded && (!string.IsNullOrEmpty(_runtimeSettingsModule.ContinuationDeepLink)))
        {
            _log.Info($"Dropping deep link due to re-auth required");
            _runtimeSettingsModule.ContinuationDeepLink = "";
        }
        return ReAuthenticate(accountController);
    }

    private async Task EnsureAccessTokenBeforeTimeoutOrStopClientAsync(
        IAsyncObservable<string> accessTokenObservable, Scoped<IAuthenticatedAccountController> authenticatedAccountScope,
        CancellationToken cancelToken)
    {
        using var accessTokenSubscriptionCancelToken =
            LinkedCancellationToken.Create(cancelToken, authenticatedAccountScope.InvalidationToken);
        var waitForAccessTokenTask =
            accessTokenObservable.WaitUntil(accessToken => !string.IsNullOrEmpty(accessToken),
                accessTokenSubscriptionCancelToken.Token);
        // Both waits share one access-token task, so the 10 s and 60 s timeouts both run from the
        // same start. A token arriving at 25 s fails the 10 s check but passes the 60 s one. The
        // result is true once a non-empty token appears, and false on timeout.
        var waitForAccessTokenOrNetworkTimeout = waitForAccessTokenTask.WaitAsync(_checkForNetworkTimeout,
            accessTokenSubscriptionCancelToken.Token, _delayer);
        var waitForAccessTokenTimeoutTask = waitForAccessTokenTask.WaitAsync(
            _authenticationTimeout,
            accessTokenSubscriptionCancelToken.Token, _delayer);
        // The short check runs first, so an offline machine gets the offline dialog after about 10
        // s instead of the generic error after 60 s.
        if (await waitForAccessTokenOrNetworkTimeout)
        {
            return;
        }
        if (!_systemEventsListener.IsNetworkAvailable())
        {
            _log.Error($"The network is unavailable for authentication.");
            // This call is not awaited, so Stop runs at once while the dialog is still showing.
            // Awaiting it would hold the client open until the user answers.
            _dialogService.ShowThemedDialogAsync(new DialogModel
            {
                Header = StringResources.OfflineWarningTitle,
                Body = StringResources.OfflineWhenStartingClientWithInvalidTokenText,
                PrimaryAction = StringResources.GenericYesButtonText,
            }, CancellationToken.None);
            _clientProcessInvalidationHelper.Stop();
            return;
        }
        if (await waitForAccessTokenTimeoutTask)
        {
            return;
        }
        // If the client doesn't have an access token even after waiting for network to be available, it must be stuck in the
        // unauthenticated state - show a dialog to inform the user and then shut down
        _log.Error($"Account stuck in unauthenticated state.");
        _dialogService.ShowThemedDialogAsync(new DialogModel
        {
            Header = StringResources.GenericErrorWithErrorCodeTitle,
            Body = StringResources.GenericErrorWithErrorCodeDialogText_v2025.Replace("{ERROR_CODE}",
                ErrorCodes.AccessTokenStuckInInvalidState.Value),
            PrimaryAction = StringResources.GenericYesButtonText,
        }, CancellationToken.None);
        _clientProcessInvalidationHelper.Stop();
    }

    private Scoped<IAuthenticatedAccountController> ReAuthenticate(IAccountController accountController)
    {
        // StartReauthFlow returns the scope that will become authenticated once the browser flow
        // finishes. The client is only told to open the URL here, and nothing waits for the
        // result.
        var authenticatedAccountScope = accountController.StartReauthFlow(out var openUri);
        SendClientNavigateRequest(new ClientNavigateRequest
        {
            SignInOpeningBrowser = new ClientNavigateRequest.Types.SignInOpeningBrowser
            {
                Url = openUri.ToString(), IsReauth = true,
            },
        });
        return authenticatedAccountScope;
    }

    private void SendClientNavigateRequest(ClientNavigateRequest request)
    {
        _ipcDispatcher.Request<ClientNavigateRequest, EmptyResponse>(IpcMethods.ClientNavigate, request, _ => { });
        TryToLogFirstNavigation();
    }

    private void TryToLogFirstNavigation()
    {
        // Only the first navigation is recorded. Stopping the timer marks the metric as logged, so
        // later navigations skip it. The timer is shared with the caller, so a timer that was
        // already stopped suppresses the metric.
        if (!_clientStartupTimer.IsRunning)
        {
            return;
        }
        _clientStartupTimer.Stop();
        _recorderModule.GlobalRecorderLogger.LogInstantEventWithMetric(
            BattlestarEventCode.ClientNavigatedToSignInPageAfterClientInfoRequestMs,
            metricValueMs: _clientStartupTimer.ElapsedMilliseconds);
    }

    private async Task AuthenticateOnboardedAccountWithClientAsync(IAccountController accountController,
        Action postAuthenticationNavigationCallback, CancellationToken cancelToken)
    {
        var onboardingIpcManager = new IpcRequestHandlerManager<Datagram>(_ipcDispatcher);
        // The onboarding handler is registered only for accounts that are not onboarded. For
        // onboarded accounts the loop below ends on the first non-empty token.
        if (!accountController.IsOnboarded)
        {
            onboardingIpcManager.RegisterRequestHandler<CompleteOnboardingRequest, EmptyResponse>(
                IpcMethods.CompleteOnboarding,
                (request, responder) =>
                {
                    _log.Info($"Received complete onboarding request");
                    responder.Respond(new EmptyResponse());
                    // Marking the account onboarded is expected to update AccountsState. That in
                    // turn feeds the loop below, which sees IsOnboarded become true and ends.
                    accountController.SetOnboarded();
                    accountController.RecorderLogger.LogInstantEvent(BattlestarEventCode.OobeCompletionAcknowledged,
                        new RecordDetails
                        {
                            ClientStateDetails =
                                _metricsAttributionModule.GenerateClientStateDetailsAndSetFirstTimeField(
                                    FirstTimeMetric.ClientInitialization, isFirstTime: true),
                        });
                });
        }
        try
        {
            await NavigateClientAndSendAccessTokensUntilOnboardedAsync(accountController,
                postAuthenticationNavigationCallback, cancelToken);
        }
        finally
        {
            onboardingIpcManager.Dispose();
        }
    }

    private async Task NavigateClientAndSendAccessTokensUntilOnboardedAsync(IAccountController accountController,
        Action postAuthenticationNavigationCallback, CancellationToken cancelToken)
    {
        bool isPostAuthenticationNavigationRequestSent = false;
        // This pairs the current access token with this account's onboarding flag. If the account
        // is missing from the state, the pair falls back to the default value: a null token and
        // false, which the loop ignores because the token is empty.
        var accountStates = accountController.PreviewAccessToken()
            .Combine(_accountsModule.AccountsState,
                (string accessToken, AccountsState accountsState) =>
                {
                    if (accountsState.Accounts.TryGetValue(accountController.Email, out var account))
                    {
                        return new OnboardingAccountState { AccessToken = accessToken, IsOnboarded = account.IsOnboarded };
                    }
                    _log.Error($"Current account does not exist in state");
                    return default(OnboardingAccountState);
                });
        // Only distinct values come through, which relies on the record struct's equality. The
        // loop ends once the account is onboarded and holds a token, and it throws
        // OperationCanceledException if canceled first.
        await foreach (var (_, accountState) in accountStates.AllChangesOfAsync(state => state, cancellationToken: cancelToken))
        {
            // State is pushed before the exit check, so the client also receives the final
            // onboarded state with its token.
            SendUserStateAndNavigateIfNeeded(accountState);
            if (accountState.IsOnboarded && !string.IsNullOrEmpty(accountState.AccessToken))
            {
                _log.Info($"Onboarding complete");
                return;
            }
        }

        void SendUserStateAndNavigateIfNeeded(OnboardingAccountState nextAccountState)
        {
            if (string.IsNullOrEmpty(nextAccountState.AccessToken))
            {
                // The client state is reset when the authenticated account scope is terminated, which would cause us to revert the flag
                // we just sent the client.  In practice, the user can't reach a state where this is going to happen  on the happy path
                // because the account can't lose authentication before the OOBE is complete.  The client has a timeout too, emits an
                // error, and the sign-in flow starts again, so there should be no opportunity for data to be overwritten...
                return;
            }
            _ipcDispatcher.Request<UserStateUpdate, EmptyResponse>(IpcMethods.UpdateUserState,
                new UserStateUpdate
                {
                    AccessToken = nextAccountState.AccessToken, OnboardingRequired = !nextAccountState.IsOnboarded,
                }, _ => { });

            // Navigation happens only once per call, on the first non-empty token. Later tokens
            // refresh only the user state.
            if (isPostAuthenticationNavigationRequestSent)
            {
                // We should continue to send the user state update to keep the client up-to-date as the user's in-flight tokens expire.
                return;
            }
            _log.Info($"Navigating client after authentication");
            SendClientNavigateRequest(GetPostOnboardingNavigation());
            // The callback runs after the navigation request is sent, and only once.
            postAuthenticationNavigationCallback?.Invoke();
            isPostAuthenticationNavigationRequestSent = true;
        }
    }

    private ClientNavigateRequest GetPostOnboardingNavigation()
    {
        ClientNavigateRequest defaultNavigationRequest =
            new() { HomePage = new ClientNavigateRequest.Types.HomePage() };
        // A continuation deep link takes priority. The older package-name field is used only when
        // no deep link is set, and home is the fallback otherwise.
        var deepLinkUrl = _runtimeSettingsModule.ContinuationDeepLink;
        if (string.IsNullOrEmpty(deepLinkUrl))
        {
            return GetLegacyContinuationDeepLink() ?? defaultNavigationRequest;
        }

        // Reset the field as we're delivering deep link.
        _runtimeSettingsModule.ContinuationDeepLink = "";
        // Both fields are cleared before parsing, so a deep link is used at most once even when it
        // turns out to be invalid. Clearing the package name as well stops the older path from
        // applying later.
        _runtimeSettingsModule.ClientStartupDetailsPagePackageName = "";

        _log.Info($"Continuation deep link consumed: {deepLinkUrl}");
        var deepLink = DeepLinkUtil.ParseDeepLinkFromUrl(deepLinkUrl);

        if (deepLink == null)
        {
            _log.Error($"Invalid deep link: {deepLinkUrl}");
            return defaultNavigationRequest;
        }
        // Log the deep link event as client won't log it.
        LogDeepLinkEvent(BattlestarEventCode.DeepLink, deepLink.PackageName,
            deepLinkUrl, deepLink.Referrer, deepLink.DocumentReferrer,
            deepLink.SourcePath,
            deepLink.InstallationIntentContained, deepLink.ForHypervisorContinuation);

        return new ClientNavigateRequest
        {
            DeepLink = new ClientNavigateRequest.Types.DeepLink { Url = deepLinkUrl },
        };
    }

    private ClientNavigateRequest GetLegacyContinuationDeepLink()
    {
        var packageName = _runtimeSettingsModule.ClientStartupDetailsPagePackageName;
        if (string.IsNullOrEmpty(packageName))
        {
            return null;
        }

        _runtimeSettingsModule.ClientStartupDetailsPagePackageName = "";
        // This flow assumes the user will need to re-authenticate. Otherwise, we would lose track of the game they intend to play,
        // and we can no longer continue the app installation.
        return new ClientNavigateRequest
        {
            DeepLink = new ClientNavigateRequest.Types.DeepLink
            {
                Url = $"googleplaygames://deeplink/details?id={packageName}",
            },
        };
    }

    private void LogDeepLinkEvent(BattlestarEventCode eventCode, string packageName, string url, string referrer,
        string documentReferrer, string sourcePath, bool installIntentContained, bool forHypervisorContinuation)
    {
        _recorderModule.GlobalRecorderLogger.LogInstantEvent(
            eventCode,
            new RecordDetails
            {
                PackageDetails = new PackageDetails { PackageName = packageName },
                DeepLinkDetails = new DeepLinkDetails
                {
                    Url = url,
                    Referrer = referrer,
                    DocumentReferrer = documentReferrer,
                    SourcePath = sourcePath,
                    InstallIntentContained = installIntentContained,
                    ForHypervisorContinuation = forHypervisorContinuation,
                },
            }
        );
    }

    /// <summary>
    /// The record struct's value equality lets AllChangesOfAsync skip repeated identical states, so
    /// the client is not sent duplicate updates.
    /// </summary>
    private record struct OnboardingAccountState(string AccessToken, bool IsOnboarded); // equality needed to help reduce duplicate events

    /// <summary>
    /// This holds the injected services so callers only supply the per-client values: the
    /// invalidation helper, the startup timer and the IPC dispatcher. Arguments are passed in the
    /// constructor's order, and null checks happen there rather than here.
    /// </summary>
    public class Factory : IClientAccountInitializer.IFactory
    {
        private readonly IAccountsModule _accountsModule;
        private readonly IDelayer _delayer;
        private readonly IDialogService _dialogService;
        private readonly IMetricsAttributionModule _metricsAttributionModule;
        private readonly IRecorderModule _recorderModule;
        private readonly RuntimeSettings.IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly ISystemEventsListener _systemEventsListener;

        public Factory(
            IAccountsModule accountsModule,
            IDelayer delayer,
            IDialogService dialogService,
            IMetricsAttributionModule metricsAttributionModule,
            IRecorderModule recorderModule,
            RuntimeSettings.IRuntimeSettingsModule runtimeSettingsModule,
            ISystemEventsListener systemEventsListener)
        {
            _accountsModule = accountsModule;
            _delayer = delayer;
            _dialogService = dialogService;
            _metricsAttributionModule = metricsAttributionModule;
            _recorderModule = recorderModule;
            _runtimeSettingsModule = runtimeSettingsModule;
            _systemEventsListener = systemEventsListener;
        }

        public IClientAccountInitializer Create(IClientProcessInvalidationHelper clientProcessInvalidationHelper,
            Stopwatch clientStartupTimer, IIpcDispatcher<Datagram> ipcDispatcher)
        {
            return new ClientAccountInitializer(_accountsModule, _delayer, _dialogService, _metricsAttributionModule,
                _recorderModule, _runtimeSettingsModule, _systemEventsListener, clientProcessInvalidationHelper,
                clientStartupTimer, ipcDispatcher);
        }
    }
}
