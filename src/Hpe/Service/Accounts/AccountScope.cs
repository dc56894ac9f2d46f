using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Accounts.Identity;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils.AutoFactory;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts
{
    /// <summary>
    /// Holds state specific to an account.
    /// </summary>
    public partial class AccountScope : Scope, IAuthenticatedAccountController, IAccountController, IAccessTokenProvider
    {
        internal static readonly object SafeRemoveAccountReturnContext = new object();
        internal static readonly TimeSpan PreInvalidationTasksTimeout = TimeSpan.FromSeconds(5);

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly ICallbacks _callbacks;
        private readonly IAccessTokenManagerFactory _accessTokenManagerFactory;
        private readonly MutableObservable<string> _accessTokenObservable;

        /// <summary>
        /// Raised synchronously when <see cref="Remove(SignOutReason)"/> is called.
        /// </summary>
        public event EventHandler<AccountRemovingEventArgs> AccountRemoving;

        private readonly ILoginHandler _loginHandler;
        private readonly IRecorderModule _recorderModule;
        private readonly IdentityAccountMonitor.Factory _identityAccountMonitorFactory;
        private readonly IDialogService _dialogService;
        private readonly IAndroidAuthCodeManager _androidAuthCodeManager;
        private readonly IRefreshTokenRevoker _refreshTokenRevoker;
        private readonly IAccountsDetailsProvider _accountsDetailsProvider;
        private readonly IDelayerLite _delayer;

        // note, existing implementation assumes that if the refresh token hasn't changed as a result of successfully
        // re-authing, then the refresh token is being fetched. This could change in the future, so this needs to be
        // carefully considered.
        private readonly TaskCompletionSource<bool> _readyToActivate = new TaskCompletionSource<bool>();
        private readonly RepeatScopeSupplier<Scoped<IAccessTokenManager>> _accessTokenManagerSupplier;
        private readonly RepeatScopeSupplier<Scoped<IAuthenticatedAccountController>> _authenticatedAccountScopeSupplier;
        private readonly Scoped<IAccountController> _scopedAccountController;

        private readonly List<Task> _preInvalidationTasks = new List<Task>();

        private MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount> _internalState;
        private MutableProtoObservable<AccountsState.Types.Account> _publishedState;
        private IRecorderLogger _accountRecorder;

        private volatile TaskCompletionSource<bool> _readyToAuthenticate;
        private MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData> _accessTokenDataObservable;
        private IAdopted<Scope> _accessTokenManagerScope;
        private string _email;

        // For simplicity, in the new account setup flow, Battlestar OG will sometimes register, then invalidate, then
        // re-register, a new account for per-title sign-in under certain conditions. This allows for reusing existing
        // Battlestar OG account initialization code paths, but comes with some cons: One being that this intermediary
        // dummy account and its associated scopes and tasks exist and may be visible to consumers.
        [AutoFactory(FactoryBaseType = typeof(IAccountScopeFactory))]
        private AccountScope(
            [Injected] IRecorderModule recorderModule,
            [Injected] ILoginHandler loginHandler,
            [Injected] IAccessTokenManagerFactory accessTokenManagerFactory,
            [Injected] IdentityAccountMonitor.Factory identityAccountMonitorFactory,
            [Injected] IDialogService dialogService,
            [Injected] IAndroidAuthCodeManager androidAuthCodeManager,
            [Injected] IRefreshTokenRevoker refreshTokenRevoker,
            [Injected] IAccountsDetailsProvider accountsDetailsProvider,
            [Injected] IDelayerLite delayer,
            ICallbacks callbacks) : base(null)
        {
            _recorderModule = recorderModule;
            _loginHandler = loginHandler;
            _callbacks = callbacks;
            _accessTokenManagerFactory = accessTokenManagerFactory;
            _identityAccountMonitorFactory = Require.NotNull(identityAccountMonitorFactory);
            _dialogService = Require.NotNull(dialogService);
            _androidAuthCodeManager = Require.NotNull(androidAuthCodeManager);
            _refreshTokenRevoker = Require.NotNull(refreshTokenRevoker);
            _accountsDetailsProvider = Require.NotNull(accountsDetailsProvider);
            _delayer = Require.NotNull(delayer);

            // Prime the readyToAuthenticate object to force an authentication attempt
            _readyToAuthenticate = new TaskCompletionSource<bool>();
            MarkAuthenticationAttemptReceived();

            _accessTokenManagerSupplier =
                Repeatedly(BuildAccessTokenManagerScope)
                    .EachAvailableAfter(WaitForAuthenticationAttemptAsync)
                    .Greedily();

            _authenticatedAccountScopeSupplier =
                Repeatedly(BuildAuthenticatedAccountScope)
                    .EachAvailableAfter(_accessTokenManagerSupplier.WaitUntilAvailableAsync)
                    .Greedily();

            _scopedAccountController = WhenActive()
                .JustProvide<IAccountController>(this);

            _accessTokenObservable = new MutableObservable<string>("",
                (ct) => SyncAccessTokenChangesAsync(ct));
        }

        // Wait for and synchronously validate that our retrieved credentials are authentic.
        private async Task WaitForAuthenticationAttemptAsync(IScope previousScope, CancellationToken cancellationToken)
        {
            // Activate releases this gate, so no access token manager is built before the internal
            // and published state are assigned.
            await _readyToActivate.Task.WaitAsync(cancellationToken);
            // If the previous manager scope ended on a revoked refresh token, the credentials are
            // wiped before waiting again. Otherwise the next manager would start from the same
            // revoked token.
            if (previousScope.FindInvalidationReason() is InvalidRefreshTokenReason)
            {
                // ClearCredentials replaces _readyToAuthenticate with an unset source, so the wait
                // below blocks until UpdateCredentials brings a new refresh token.
                ClearCredentials();
            }
            // Ensure that the _accessTokenManagerFactory is not called until authentication is attempted
            await _readyToAuthenticate.WaitAsOwnerAsync(cancellationToken).ConfigureAwait(false);
        }

        // Perform synchronous state updates to "clear credentials" when they've been detected as invalid.
        // This is effectively a "refresh token was found to be revoked" event.
        private void ClearCredentials()
        {
            // The published flag is cleared first, so consumers see the account as unauthenticated
            // before the refresh token and access token data are emptied.
            using (_publishedState.Mutate(out var publishedAccount))
            {
                publishedAccount.IsAuthenticated = false;
            }

            // The refresh token and the access token data are cleared together under the internal
            // state lock. A concurrent UpdateCredentials can't interleave, so no new access token
            // is left paired with an empty refresh token.
            using (Lock.On(_internalState.SyncRoot))
            {
                using (_internalState.Mutate(out var internalAccount))
                {
                    internalAccount.RefreshToken = "";
                }

                _accessTokenDataObservable.Commit(new PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData());
            }
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.SvcAccountsInfo,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            // This must come after the refresh token is emptied. The next UpdateCredentials then
            // sees an empty old token and marks the attempt received, which releases
            // WaitForAuthenticationAttemptAsync.
            MarkAuthenticationAttemptNeeded();
        }

        private BuiltScopedEntity<IAccessTokenManager> BuildAccessTokenManagerScope(IScope unusedPreviousScope)
        {
            // The manager receives every change of the refresh token. It is never handed a fixed
            // value, so a later UpdateCredentials reaches the live manager without rebuilding it.
            var tokenManager = _accessTokenManagerFactory.Create(
                Check.NotNull(_internalState).AllChangesOfAsync(s => s.RefreshToken),
                Check.NotNull(_accountRecorder),
                _accessTokenDataObservable);

            // The scope is adopted by this account and also kept in a field. CancelReauthFlow and
            // GetAndroidAuthCodeAsync can then invalidate the current manager directly.
            _accessTokenManagerScope = Adopt(tokenManager.AsScope());
            return WhenActive(tokenManager.AsScope()).JustProvide(tokenManager);
        }

        private BuiltScopedEntity<IAuthenticatedAccountController> BuildAuthenticatedAccountScope(
            IScope unusedPreviousScope)
        {
            // The authenticated scope is tied to the current manager scope and also waits until
            // the account is onboarded. An authenticated but not onboarded account never gets an
            // authenticated controller.
            return WhenActive(_accessTokenManagerSupplier.GetCurrentScope())
                .After(cancellationToken => _publishedState.WaitUntil(s => s.IsOnboarded, cancellationToken))
                .JustProvide<IAuthenticatedAccountController>(this);
        }

        protected override async Task OnActivatingAsync()
        {
            // Activation waits for Activate, because the identity monitor below needs
            // _accountRecorder and _internalState, and those are set there.
            await _readyToActivate.WaitAsOwnerAsync(InvalidationToken).ConfigureAwait(false);

            // A fresh empty IdentityId is passed only when no id is stored. An existing id is
            // passed as null, which leaves the stored value in place.
            var identityMonitor = _identityAccountMonitorFactory.Create(
               _accountRecorder,
               _internalState.SplitControl(
                   s => s.IdentityId,
                   _internalState.GetCurrentState().IdentityId?.Id == null ? new PersistedAccountsState.Types.EncryptedAccount.Types.IdentityId() : null),
               Email,
               _internalState.AllChangesOfAsync(s => s.RefreshToken));

            Adopt(identityMonitor);
        }

        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            // These tasks come from AccountRemoving handlers through the event args. They are
            // awaited before state control is handed back. A timeout keeps a stalled task from
            // blocking invalidation for more than PreInvalidationTasksTimeout, which is 5 seconds.
            if (_preInvalidationTasks.Count > 0)
            {
                _log.Info($"Awaiting {_preInvalidationTasks.Count} pre-invalidation task(s).");
                var fullyCompleted =
                    await Task.WhenAll(_preInvalidationTasks).WaitAsync(PreInvalidationTasksTimeout,
                        CancellationToken.None, _delayer);
                if (fullyCompleted)
                {
                    _log.Info($"Pre-invalidation tasks completed successfully within the timeout.");
                }
                else
                {
                    _log.Warn($"Timeout expired after {PreInvalidationTasksTimeout} while waiting for ",
                        $"pre-invalidation tasks to complete.");
                }
            }

            // The null checks cover a scope invalidated before Activate, when these observables
            // are still unset.
            _publishedState?.ReturnControlToParent();

            _accessTokenDataObservable?.ReturnControlToParent();

            // If our reason for invalidation was a removal,
            // we must return control with an opaque object that informs our parent scope
            // that our removal occurred so that it can finish removing the account.
            //
            // If our reason for invalidation wasn't a removal (for example, the application is closing),
            // control should be returned to the parent scope with default parameters.
            var reason = FindInvalidationReason();
            // Only a removal returns control with SafeRemoveAccountReturnContext. Any other reason
            // returns it with default parameters, so the parent keeps the account state.
            if (!(reason is AccountRemovedReason))
            {
                _internalState?.ReturnControlToParent();
            }
            else
            {

                // The token is read before control is returned, because the state may no longer be
                // readable from this scope afterwards.
                var refreshTokenToRevoke = _internalState?.GetCurrentState()?.RefreshToken;
                _internalState?.ReturnControlToParent(
                    default(ReturnControlMode), SafeRemoveAccountReturnContext);
                // A never-authenticated account has no refresh token, so there is nothing to
                // revoke.
                if (string.IsNullOrEmpty(refreshTokenToRevoke))
                {
                    return;
                }
                //revoke refresh token after the account is removed
                await dependentInvalidationTask;
                await RevokeRefreshTokenAsync(refreshTokenToRevoke);
            }
        }

        /// <summary>
        /// Initializes and activates this account scope.
        /// </summary>
        public void Activate(
            string email,
            MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount> internalState,
            MutableProtoObservable<AccountsState.Types.Account> publishedState)
        {
            // Repeat calls are ignored. Only the first call, made while the scope is still
            // pending, sets the email, the state and the recorder.
            if (!IsPending) return;
            _email = email;
            _internalState = internalState;
            _publishedState = publishedState;
            // Access token data is split into its own observable. It can then be committed on its
            // own and handed to the access token manager.
            _accessTokenDataObservable = _internalState
                .SplitControl(
                s => s.AccessTokenData);

            // AccountId completes with the first non-empty identity id. If invalidation ends the
            // watch loop first, it faults with InvalidOperationException.
            AccountId = Task.Run(async () =>
            {
                await foreach (var (_, identityId) in _internalState.AllChangesOfAsync(s => s?.IdentityId?.Id, InvalidationToken))
                {
                    _log.Debug($"got updated AccountId: {identityId}");
                    if (!string.IsNullOrEmpty(identityId))
                    {
                        return identityId; // return immediately upon first non-null
                    }
                }
                throw new InvalidOperationException("IdentityId watch loop canceled");
            });

            // The recorder is set before _readyToActivate is released, because both
            // OnActivatingAsync and BuildAccessTokenManagerScope check it as non-null.
            _accountRecorder = _recorderModule.GetAccountRecorderLogger(this);
            _readyToActivate.TrySetResult(true);
        }

        public Task<string> AccountId { get; private set; }

        /// <summary>
        /// Updates the credentials of the account scope.
        ///
        /// If the previous refresh token is already setup,
        /// the account scope is treated as authenticated.
        /// </summary>
        public void UpdateCredentials(
            RefreshToken refreshToken,
            AccessToken accessToken)
        {
            _log.Info($"Updating credentials.");
            // A null or empty refresh token is rejected. An empty token here would look like
            // signed-out state on the next update.
            Require.NotEmpty(refreshToken?.Token,
                "An empty refresh token was provided to update the credentials of an account.");

            string oldRefreshToken;
            // The access token data and the refresh token change under one lock, so readers never
            // see a new access token paired with the old refresh token.
            using (Lock.On(_internalState.SyncRoot))
            {
                _accessTokenDataObservable.Commit(
                    new PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData()
                    {
                        AccessToken = accessToken?.Token ?? "",
                        AccessTokenExpirationTimeUtcTicks = accessToken?.ExpirationTimeUtcTicks ?? 0
                    });
                using (_internalState.Mutate(out var state))
                {
                    oldRefreshToken = state.RefreshToken;
                    state.RefreshToken = refreshToken.Token;
                }
            }

            // An empty old token means a first sign-in or a sign-in after ClearCredentials. This
            // branch alone releases the authentication wait and sets IsAuthenticated.
            if (string.IsNullOrEmpty(oldRefreshToken))
            {
                // A non existent refresh token being replaced with another means that a new sign in or login event is
                // occurring.
                MarkAuthenticationAttemptReceived();
                using (_publishedState.Mutate(out var publishedState))
                {
                    publishedState.IsAuthenticated = true;
                }
            }
            else if (oldRefreshToken != refreshToken.Token)
            {
                // Replacing an existing refresh token with another indicates
                // acquiring new refresh tokens due to expiration
                _refreshTokenRevoker.RevokeAsync(oldRefreshToken);
            }
        }

        /// <summary>
        /// This feeds the unscoped access token observable from internal state. A missing
        /// AccessTokenData is published as "".
        /// </summary>
        private async Task SyncAccessTokenChangesAsync(CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var accessToken in _internalState.AllChangesOfAsync(s => (s.AccessTokenData?.AccessToken ?? ""), cancellationToken))
                {
                    _accessTokenObservable.Commit(accessToken);
                }
            }
            catch (OperationCanceledException)
            {
                //When publishedState is invalidated, we get an OperationCanceledException
                throw;
            }
            catch (Exception e)
            {
                _log.Error($"Exception while publishing access token changes{Environment.NewLine}{e}");
            }
        }

        private void MarkAuthenticationAttemptNeeded()
        {
            // A new unset source replaces the old one, so the next wait blocks. Anyone still
            // waiting on the old source is released only when it completes.
            _readyToAuthenticate = new TaskCompletionSource<bool>();
        }

        private void MarkAuthenticationAttemptReceived()
        {
            // TrySetResult makes repeat calls harmless when the source is already completed.
            _readyToAuthenticate.TrySetResult(true);
        }

        private void Reauth_SignInFinishingCallback()
        {
        }
        
        private void Reauth_RefreshTokenCallback(RefreshToken refreshToken, AccessToken accessToken, string email)
        {
            // A reauth for the same email only rotates the credentials.
            if (Email.Equals(email))
            {
                UpdateCredentials(refreshToken, accessToken);
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.SvcAccountsReauthSuccess,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                return;
            }

            _log.Info($"Re-authenticated with a different account. Invalidating credentials.");
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.SvcAccountsReauthDiffAccount, 
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());

            // The dialog task is not awaited, so this callback doesn't block on user input.
            _dialogService.ShowThemedDialogAsync(
                new DialogModel()
                {
                    Header = StringResources.ReAuthWithDifferentAccountErrorTitle,
                    Body = StringResources.ReAuthWithDifferentAccountErrorText.Replace("{EMAIL}", Email),
                    PrimaryAction = StringResources.GenericYesButtonText
                },
                CancellationToken.None);

            // Refresh token is kept in account InternalState. It will be replaced by the new
            // refresh token when it's available publish and refresh token callback is invoked.
            // Revoking the refresh token that's been provided sort of is like a magic value
            // to ensure the correct refresh token isn't being saved onto the account while
            // attempting to log into the incorrect account.
            RevokeRefreshTokenAsync(refreshToken.Token);
            // IsAuthenticated is still false at this point for an account that needed reauth, so
            // the cancel goes ahead and the supplier moves on.
            CancelReauthFlow(); // Cancel if the auth code user grants doesn't match the account
        }

        internal async Task<bool> ProcessAllStateChangesAsync()
        {
            var updated = false;
            // Every observable is awaited even after one reports an update, because of the order
            // of the || operands.
            updated = await _internalState.ForTests.WaitUntilIdleAsync() || updated;
            updated = await _publishedState.ForTests.WaitUntilIdleAsync() || updated;
            updated = await _accessTokenObservable.ForTests.WaitUntilIdleAsync() || updated;
            return updated;
        }

        /// <summary>
        /// Returns the enclosing <see cref="IAccountController"/> scope.
        /// </summary>
        public Scoped<IAccountController> GetEnclosingAccountScope()
        {
            return _scopedAccountController;
        }

        // IAccountController implementation

        /// <summary>
        /// The email associated with the account.
        /// </summary>
        public string Email => Check.NotEmpty(_email);

        public IRecorderLogger RecorderLogger => Check.NotNull(_accountRecorder);

        public void SetAsForeground()
        {
            _callbacks.SetAsForeground(Email);
        }

        /// <summary>
        /// This reads published state, which SetOnboarded updates after internal state.
        /// </summary>
        public bool IsOnboarded => _publishedState.GetCurrentState().IsOnboarded;

        public void SetOnboarded()
        {
            // Internal state is written first so the persisted flag is set before consumers react
            // to the published flag. The authenticated scope waits on the published one.
            using (_internalState.Mutate(out var account))
            {
                account.IsOnboarded = true;
            }

            using (_publishedState.Mutate(out var account))
            {
                account.IsOnboarded = true;
            }

            _callbacks.NotifyAccountOnboarded(Email);
            SetAsForeground();
        }

        public bool IsAuthenticated => _publishedState.GetCurrentState().IsAuthenticated;

        /// <summary>
        /// Retrieves the authenticated account scope supplier.
        /// </summary>
        public Scoped<IAuthenticatedAccountController> GetAuthenticatedScope()
        {
            return _authenticatedAccountScopeSupplier.GetCurrentScope();
        }

        /// <summary>
        /// Cancels an in-flight or future (re)authentication attempt that is awaiting credentials, allowing the system
        /// to move on to the next unauthenticated account in the case where the user attempts to sign in but dismisses
        /// the sign in flow.
        /// </summary>
        public void CancelReauthFlow()
        {
            // An authenticated account has no reauth in progress, so nothing is cancelled.
            if (IsAuthenticated) return;
            _log.Info($"Canceling re-auth");

            // If in the middle of an auth attempt, stop it and move on to the next account.
            MarkAuthenticationAttemptNeeded();

            //Normally, the reauth flow is canceled when the process terminates, in which case invalidating these
            //scopes would be unnecessary causing Android auth code reuse error.
            //For the per-title sign in, however, when the user dismisses the sign-in dialog after pressing sign in,
            //this method will be called, before _readyToAuthenticate is reset in TryGetAccessTokenAsync.
            //As a result, _accessTokenManagerScope->GetAccessTokenAsync will then throw OperationCanceledException
            //rather than being superseded by a new _accessTokenManagerScope when the reauth attempt resumes.
            //To fix this, invalidate the scopes when cancelling the reauth.
            _accessTokenManagerScope?.Invalidate();
        }

        public void ResetAndFetchNewAccessToken()
        {
            var accessTokenManagerScope = _accessTokenManagerSupplier.GetCurrentScope();
            // An inactive scope is skipped, because BlockingCall would wait for it to become
            // active.
            if (accessTokenManagerScope.IsActive)
            {
                WhenActive(accessTokenManagerScope)
                    .BlockingCall(accessTokenManager => accessTokenManager.ResetAndFetchNewAccessToken());
            }
        }

        // Provide an observable (not scoped) version of the access token that is not permanently tied to the lifecycle
        // of the account.
        public IStateObservable<string> PreviewAccessToken()
        {
            return _accessTokenObservable.AsStateObservable;
        }

        // Remove self and clean up state and scope hierarchy
        public void Remove(SignOutReason reason)
        {
            _log.Info(
                $"The following account will be removed: {Email:PII} with reason: {reason}");

            // This is read before the event and the invalidation, while the parent still lists
            // this account.
            var isSoleAccount = _callbacks.IsSoleAccount(Email);

            // Notify our parent about account removal.
            var args = new AccountRemovingEventArgs(
                Email,
                isSoleAccount,
                this,
                _preInvalidationTasks);

            // Handlers run synchronously and may add tasks to _preInvalidationTasks.
            // OnInvalidatedAsync awaits those tasks before control is returned.
            AccountRemoving?.Invoke(this, args);

            _accountRecorder.LogInstantEventWithDescriptor(
                BattlestarEventCode.SvcAccountsRemove,
                (long)reason,
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());

            // AccountRemovedReason makes OnInvalidatedAsync return the removal context and revoke
            // the refresh token.
            Invalidate(new AccountRemovedReason
            {
                IsLastAccount = isSoleAccount,
                SignOutReason = reason
            });
        }

        // Block until this (full) scope has been acquired by the supplier.
        public Task WaitForNextAuthenticatedScopeAsync(CancellationToken ct)
        {
            return _authenticatedAccountScopeSupplier.WaitUntilAvailableAsync(ct);
        }

        /// <summary>
        /// Silently revoke the refresh token without local validation. On error, does not rethrow. Used for react to
        /// out of process revocation events.
        /// </summary>
        public async Task SilentlyRevokeRefreshTokenAsync()
        {
            // No empty check happens here. RevokeRefreshTokenAsync reports any failure only as a
            // warning and a recorder event.
            var refreshToken = _internalState.GetCurrentState().RefreshToken;
            // Silent revocation cases should be fairly rare, and this helper method should hide the details.
            await RevokeRefreshTokenAsync(refreshToken);
        }

        /// <summary>
        /// No exception ever leaves this method. Failures are logged and recorded, so callers may
        /// ignore the returned task.
        /// </summary>
        private async Task RevokeRefreshTokenAsync(string refreshToken)
        {
            try
            {
                await _refreshTokenRevoker.RevokeAsync(refreshToken);
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.SvcAccountsSilentRevoke,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            }
            catch (Exception e)
            {
                _log.Warn($"Error revoking refresh token: {OAuthExchange.GetErrorLogMessage(e)}");
                _accountRecorder.LogInstantEvent(
                    BattlestarEventCode.SvcAccountsSilentRevokeFail,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            }
        }

        /// <summary>
        /// Silently revokes the access token by publishing a cleared value. Used for react to out of process
        /// revocation events.
        /// </summary>
        public void SilentlyRevokeAccessToken()
        {
            // This commits empty data, the same value ClearCredentials uses, so observers see ""
            // for the access token.
            _accessTokenDataObservable.Commit(new PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData());
        }

        // This is a public, but unscoped, version of IAccessTokenManager.AccessTokenObservable that clients can invoke
        // in order to avoid having to deal with refresh token invalidation implicitly coming in and out of scope.
        public IAsyncObservable<string> ObservableAccessToken => _accessTokenObservable;

        public async Task<string> GetAndroidAuthCodeAsync(string deviceId, CancellationToken cancellationToken)
        {
            var refreshToken = _internalState.GetCurrentState().RefreshToken;
            // The scope is captured before the call. A reauth that swaps scopes then cancels this
            // request, and a stale auth code is not returned.
            var scope = _authenticatedAccountScopeSupplier.GetCurrentScope();
            using var linkedToken = LinkedCancellationToken.Create(cancellationToken, scope.InvalidationToken);
            try
            {
                var authResult = await _androidAuthCodeManager.ObtainAndroidAuthCodeAsync(refreshToken, deviceId, linkedToken).ConfigureAwait(false);
                if (!authResult.HasError)
                {
                    return authResult.AndroidAuthCode;
                }
                else
                {
                    // ForceSignIn means the refresh token is revoked. Invalidating with
                    // InvalidRefreshTokenReason makes the next manager build clear the credentials
                    // first.
                    if (authResult.ForceSignIn)
                    {
                        _log.Error($"A refresh token was found to be revoked while obtaining the Android auth code.");
                        _accessTokenManagerScope?.Invalidate<InvalidRefreshTokenReason>();
                        return "";
                    }
                    _log.Error($"Couldn't obtain the Android auth code.");
                    return "";
                }

            }
            catch (OperationCanceledException) when (scope.IsInvalidated)
            {
                _log.Error($"An authenticated account scope has been invalidated after calling", $"ObtainAndroidAuthCode(). Discarding the Android auth code.");
                return "";
            }
        }

        // IAccessTokenProvider implementation. This is required by an old test mode.
        async ValueTask<string> IAccessTokenProvider.TryGetAccessTokenAsync(
            CancellationToken cancellationToken)
        {
            using var linkedToken = LinkedCancellationToken.Create(cancellationToken, InvalidationToken);
            try
            {
                await WaitForActivationAsync();
                await foreach (var latestAccessToken in _accessTokenDataObservable.AllChangesOfAsync(s => s.AccessToken, linkedToken))
                {
                    // An empty value means no token yet, so the loop keeps waiting for a real one.
                    if (string.IsNullOrEmpty(latestAccessToken)) continue;
                    return latestAccessToken;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The inner most scope may have been invalidated. Rather than throwing, do what we normally would do in
                // the case where we've determined that we are not authenticated, and check the access token, which
                // should be '' when/if there is an error.
            }
            // This falls back to the stored token, which is "" when the credentials were cleared.
            return _accessTokenDataObservable?.GetCurrentState().AccessToken ?? "";
        }

        public interface ICallbacks
        {
            void SetAsForeground(string email);
            void NotifyAccountOnboarded(string email);
            bool IsSoleAccount(string email);
        }

        public class Factory : IAccountScopeFactory
        {
            private readonly IRecorderModule _recorderModule;
            private readonly ILoginHandler _loginHandler;
            private readonly IAccessTokenManagerFactory _accessTokenManagerFactory;
            private readonly IdentityAccountMonitor.Factory _identityAccountMonitorFactory;
            private readonly IDialogService _dialogService;
            private readonly IAndroidAuthCodeManager _androidAuthCodeManager;
            private readonly IRefreshTokenRevoker _refreshTokenRevoker;
            private readonly IAccountsDetailsProvider _accountsDetailsProvider;
            private readonly IDelayerLite _delayer;

            public Factory(
                IRecorderModule recorderModule,
                ILoginHandler loginHandler,
                IAccessTokenManagerFactory accessTokenManagerFactory,
                IdentityAccountMonitor.Factory identityAccountMonitorFactory,
                IDialogService dialogService,
                IAndroidAuthCodeManager androidAuthCodeManager,
                IRefreshTokenRevoker refreshTokenRevoker,
                IAccountsDetailsProvider accountsDetailsProvider,
                IDelayerLite delayer)
            {
                _recorderModule = recorderModule;
                _loginHandler = loginHandler;
                _accessTokenManagerFactory = accessTokenManagerFactory;
                _identityAccountMonitorFactory = identityAccountMonitorFactory;
                _dialogService = dialogService;
                _androidAuthCodeManager = androidAuthCodeManager;
                _refreshTokenRevoker = refreshTokenRevoker;
                _accountsDetailsProvider = accountsDetailsProvider;
                _delayer = delayer;
            }

            public AccountScope Create(ICallbacks callbacks)
            {
                return new AccountScope(
                    _recorderModule,
                    _loginHandler,
                    _accessTokenManagerFactory,
                    _identityAccountMonitorFactory,
                    _dialogService,
                    _androidAuthCodeManager,
                    _refreshTokenRevoker,
                    _accountsDetailsProvider,
                    _delayer,
                    callbacks);
            }
        }
    }
}
