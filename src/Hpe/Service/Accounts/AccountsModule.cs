/*
 * Keeps the set of signed-in accounts: it restores them from storage once storage is active, adds
 * new ones through a browser OAuth flow, a direct refresh token or an auth code, and removes them
 * when an account scope hands its state back. Two proto observables hold the state: _internalState
 * is the persisted record saved by the state persister, and _publishedState is the copy seen from
 * outside. Each account gets a SingleAccountHandler, which splits its own slice off both
 * observables and activates an AccountScope with them. _accountHandlers, keyed by email, is the
 * membership check that every scope callback uses. At most one add-account flow is pending, held
 * in _newAccountHandler until a login callback claims it.
 */
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Accounts.Identity;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Protobuf.Collections;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts
{
    /// <summary>
    /// Also serves as the callback target for every AccountScope, which uses it to set the
    /// foreground account, report onboarding and ask whether it is the only account.
    /// </summary>
    public class AccountsModule :
        Module<Runnable>,
        IAccountsModuleTestInterface,
        IAccountsModule,
        AccountScope.ICallbacks
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public event EventHandler? SignInFinishing;
        public event EventHandler<string>? AccountOnboarded;
        public event EventHandler<string>? AccountRemoved;
        public event EventHandler<Scoped<IAccountController>>? AccountCreated;

        /// <summary>
        /// Backed by _publishedState, which is created with publishing off and only starts
        /// publishing at the end of InitializeModuleState.
        /// </summary>
        public IAsyncObservable<AccountsState> AccountsState => _publishedState;

        private readonly ILoginHandler _loginHandler;
        private readonly IAccountScopeFactory _accountScopeFactory;
        private readonly IRefreshTokenRevoker _refreshTokenRevoker;
        private readonly IdentityFingerprintObserver.Factory _identityFingerprintObserverFactory;
        private readonly IStatePersister _statePersister;
        private readonly IAccountsDetailsProvider _accountsDetailsProvider;

        private readonly MutableProtoObservable<AccountsState> _publishedState =
            new(new AccountsState(), isPublishing: false);
        /// <summary>
        /// Persisted state: replaced by the stored state on load and written back by
        /// _statePersister; account slices are split off it per email.
        /// </summary>
        private readonly MutableProtoObservable<PersistedAccountsState> _internalState =
            new(new PersistedAccountsState(), externallySerialized: true);

        // Maps the email of an account to its corresponding SingleAccountHandler.
        private readonly ConcurrentDictionary<string, SingleAccountHandler> _accountHandlers = new();

        // The handler for the account being added. It may be null when no account is being added.
        private AtomicReference<SingleAccountHandler?> _newAccountHandler;

        /// <summary>
        /// Stays null until the storage scope is active and InitializeModuleState runs.
        /// </summary>
        private IIdentityFingerprintObserver? _identityFingerprintObserver;

        public AccountsModule(
            ILoginHandler loginHandler,
            IAccountScopeFactory accountScopeFactory,
            ICredentialsStorageProvider accountsStorageProvider,
            IRefreshTokenRevoker refreshTokenRevoker,
            IdentityFingerprintObserver.Factory identityFingerprintObserverFactory,
            IStatePersister statePersister,
            IAccountsDetailsProvider accountsDetailsProvider)
        {
            _loginHandler = Require.NotNull(loginHandler);
            _accountScopeFactory = Require.NotNull(accountScopeFactory);
            // The storage provider is checked but not kept in a field; it is hosted below, and its
            // storage scope drives initialization.
            Require.NotNull(accountsStorageProvider);
            _refreshTokenRevoker = Host(Require.NotNull(refreshTokenRevoker));
            _identityFingerprintObserverFactory =
                Require.NotNull(identityFingerprintObserverFactory);
            _statePersister = Require.NotNull(statePersister);
            _accountsDetailsProvider = Require.NotNull(accountsDetailsProvider);
            // The details provider gets a live view of the persisted state, so until
            // InitializeModuleState commits it sees only the empty initial state.
            _accountsDetailsProvider.SetAccountsStateSnapshotProvider(
                _internalState.AsStateObservable);

            Adopt(loginHandler.AsScope());
            Host(accountsStorageProvider);

            // Loading, persisting and restoring accounts all wait until the storage scope is
            // active, and they run as one blocking call.
            WhenActive(accountsStorageProvider.ScopedAccountsStorage)
                .BlockingCall(InitializeModuleState);
        }

        private void InitializeModuleState(IAccountsStorage accountsStorage)
        {
            // The stored state must be committed before the observer is created and before the
            // restore loop reads the accounts and the foreground email.
            _internalState.Commit(accountsStorage.LoadInitialState());

            // Deliberately fire and forget, but handle any exceptions.
            _statePersister.Run(_internalState, accountsStorage.SaveStateAsync, ModuleShutdownToken);

            // Built over the loaded state, so it has to come after the commit above.
            _identityFingerprintObserver = _identityFingerprintObserverFactory.Create(_internalState);
            Adopt(_identityFingerprintObserver.AsScope());

            string foregroundAccountEmail =
                _internalState.GetCurrentState().ForegroundAccountEmail;
            foreach (string email in _internalState.GetCurrentState().Accounts.Keys)
            {
                // Keys with an empty email stay in the persisted state but get no handler.
                if (!String.IsNullOrEmpty(email))
                {
                    // The handler registers itself in _accountHandlers inside
                    // StartManagingRestoredAccount, so nothing is stored here.
                    SingleAccountHandler accountHandler = new SingleAccountHandler(this);
                    bool isForegroundAccount = foregroundAccountEmail == email;
                    accountHandler.StartManagingRestoredAccount(email, isForegroundAccount);
                }
            }

            // Publishing starts only after every restored account is in the published state, so
            // the first published value already holds them.
            _publishedState.StartPublishing();
        }

        public Scoped<IAccountController> GetAccountScope(string email)
        {
            // An unknown email gives an invalidated scope, not null or an exception.
            return _accountHandlers.TryGetValue(email, out SingleAccountHandler? accountHandler)
                ? accountHandler.GetAccountScope()
                : Scoped<IAccountController>.Invalidated;
        }

        public Scoped<IAccountController> StartAddAccountFlow(out Uri browserSignInUri)
        {
            Scoped<IAccountController> newAccountScope = DoStartAddAccountFlow(out browserSignInUri);
            // The event fires at once with a pending scope that may still be invalidated by
            // cancel, timeout or a duplicate sign-in.
            AccountCreated?.Invoke(this, newAccountScope);
            return newAccountScope;
        }

        /// <summary>
        /// Unlike StartAddAccountFlow, no AccountCreated event fires. The returned scope resolves
        /// once the candidate activates; if the candidate is invalidated with a
        /// DuplicateAccountReason, the caller gets the existing account's scope instead, and for
        /// any other reason gets the invalidated candidate.
        /// </summary>
        public Scoped<IAccountController> StartAddAccountFlowV2(out Uri browserSignInUri)
        {
            var candidateAccountScope = DoStartAddAccountFlow(out browserSignInUri);

            return this.WhenActive()
                .AsyncProvideFrom(async _ =>
                {
                    try
                    {
                        await candidateAccountScope.WaitForActivationAsync();
                        return candidateAccountScope;
                    }
                    catch (ScopeInvalidatedException)
                    {
                        var invalidationReason = candidateAccountScope.FindInvalidationReason();
                        if (invalidationReason is DuplicateAccountReason duplicationReason)
                        {
                            return duplicationReason.DuplicateScopedAccount;
                        }
                        return candidateAccountScope;
                    }
                });
        }
        private Scoped<IAccountController> DoStartAddAccountFlow(out Uri browserSignInUri)
        {
            SingleAccountHandler? newAccountHandler = new SingleAccountHandler(this);

            // If there was already another account being added, cancel that one.
            _newAccountHandler.GetAndSet(newAccountHandler)?.InvalidateAccountScope<AddAccountCancellationReason>();

            // The callbacks act on whichever handler sits in _newAccountHandler when they fire,
            // which may not be this one if a later flow replaced it.
            string browserSignInUrl = _loginHandler.BeginOAuthFlow(
                LoginHandler_SignInFinishingCallback, LoginHandler_RefreshTokenCallback,
                LoginHandler_TimeoutCallback, "");
            browserSignInUri = new Uri(browserSignInUrl);

            return newAccountHandler.GetAccountScope();
        }

        public void CancelAddAccountFlow()
        {
            // Does nothing when no flow is pending.
            _newAccountHandler.GetAndSet(null)?.InvalidateAccountScope<AddAccountCancellationReason>();
        }

        public Scoped<IAccountController> DirectAddAccount(string email, string refreshToken)
        {
            Scoped<IAccountController> newAccountScope =
                new SingleAccountHandler(this).DirectAddAccount(email, refreshToken);
            AccountCreated?.Invoke(this, newAccountScope);
            return newAccountScope;
        }

        public async Task<Scoped<IAccountController>> DirectAddAccountViaAuthCodeAsync(string authCode)
        {
            Scoped<IAccountController> newAccountScope =
                await new SingleAccountHandler(this).DirectAddAccountViaAuthCodeAsync(authCode);
            AccountCreated?.Invoke(this, newAccountScope);
            return newAccountScope;
        }

        private void LoginHandler_SignInFinishingCallback()
        {
            SignInFinishing?.Invoke(this, EventArgs.Empty);
        }

        private void LoginHandler_RefreshTokenCallback(
            RefreshToken refreshToken, AccessToken? accessToken, string email)
        {
            // Claiming the pending handler atomically means a later timeout or a second callback
            // can't also finish or cancel it.
            SingleAccountHandler? accountHandler = _newAccountHandler.GetAndSet(null);
            if (accountHandler != null)
            {
                accountHandler.FinishSignIn(refreshToken, accessToken, email);
            }
            else
            {
                // With no pending flow, because it was cancelled or timed out, the new token is
                // revoked rather than kept; the revoke task is discarded, not awaited.
                _ = _refreshTokenRevoker.RevokeAsync(refreshToken.Token);
            }
        }

        private void LoginHandler_TimeoutCallback()
        {
            // A timeout with no pending flow does nothing.
            _newAccountHandler.GetAndSet(null)?.InvalidateAccountScope<AddAccountTimeoutReason>();
        }

        void AccountScope.ICallbacks.SetAsForeground(string email)
        {
            // It is possible that the account will be removed while the underlying asynchronous
            // calls to update the state are pending completion. However, no harm will be done by
            // publishing the identity of a defunct account, because all external logic should
            // check the state of the account scope before acting on the published identity of the
            // foreground account.
            if (!_accountHandlers.ContainsKey(email))
            {
                return;
            }

            // The persisted state is updated first, then the published copy.
            using (_internalState.Mutate(out PersistedAccountsState internalState))
            {
                internalState.ForegroundAccountEmail = email;
            }

            using (_publishedState.Mutate(out AccountsState publishedState))
            {
                publishedState.ForegroundAccountEmail = email;
            }
        }

        void AccountScope.ICallbacks.NotifyAccountOnboarded(string email)
        {
            // Events for emails no longer managed are dropped.
            if (_accountHandlers.ContainsKey(email))
            {
                AccountOnboarded?.Invoke(this, email);
            }
        }

        // True if there is only one account in the underlying model (whether onboarded or not).
        bool AccountScope.ICallbacks.IsSoleAccount(string email)
        {
            // With handlers for "a" and "b", IsSoleAccount("a") is false; an account still being
            // added is not in the map until FinishSignIn registers it, so it is not counted.
            return _accountHandlers.ContainsKey(email) && _accountHandlers.Count == 1;
        }

        async Task IAccountsModuleTestInterface.ProcessAllStateChangesAsync()
        {
            bool anyChanges;
            // Repeats until a full pass reports no change, since processing one handler or
            // observable can queue changes in the others.
            do
            {
                anyChanges = false;
                foreach (SingleAccountHandler accountHandler in _accountHandlers.Values)
                {
                    anyChanges |= await accountHandler.ProcessAllStateChangesAsync();
                }
                anyChanges |= await _internalState.ForTests.WaitUntilIdleAsync();
                anyChanges |= await _publishedState.ForTests.WaitUntilIdleAsync();
            } while (anyChanges);
        }

        /// <summary>
        /// Owns one AccountScope for one account. The scope starts pending and is activated by a
        /// restore or a sign-in, or is invalidated by a cancel, a timeout or a duplicate.
        /// </summary>
        private class SingleAccountHandler
        {
            private readonly AccountsModule _owner;
            private readonly IAdopted<AccountScope> _accountScope;

            public SingleAccountHandler(AccountsModule owner)
            {
                _owner = owner;
                // The scope is adopted when the handler is built, before any email is known, so
                // callers can hold and wait on a pending scope.
                _accountScope = ((ScopeHost)_owner).Adopt(_owner._accountScopeFactory.Create(_owner));
            }

            public void StartManagingRestoredAccount(string email, bool isForegroundAccount)
            {
                // The account's persisted slice is split off; when it is handed back,
                // OnInternalStateReturn decides whether the account is removed.
                MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount>
                    encryptedAccount = _owner._internalState.SplitControl(
                        s => s.Accounts[email],
                        onReturn: (_, returnContext) => OnInternalStateReturn(returnContext, email));

                // A stored account without AccessTokenData gets an empty one, so the scope never
                // sees it null.
                if (encryptedAccount.GetCurrentState().AccessTokenData == null)
                {
                    using (encryptedAccount.Mutate(out PersistedAccountsState.Types.EncryptedAccount acc))
                    {
                        acc.AccessTokenData = new PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData();
                    }
                }

                MutableProtoObservable<AccountsState.Types.Account> publishedAccount;
                // The published entry has to exist before the split below, because this
                // SplitControl is given no initial value, unlike the one in FinishSignIn.
                using (_owner._publishedState.Mutate(out AccountsState accountsState))
                {
                    accountsState.Accounts.Add(email, encryptedAccount.GetCurrentState().ToPublishedAccount());
                    if (isForegroundAccount)
                    {
                        accountsState.ForegroundAccountEmail = email;
                    }
                }
                publishedAccount = _owner._publishedState.SplitControl(s => s.Accounts[email]);

                _accountScope.Scope.Activate(email, encryptedAccount, publishedAccount);
                // The handler is registered only after the scope is activated.
                _owner._accountHandlers[email] = this;
                _log.Info($"An account with email {email:PII} has been restored.");
            }

            public Scoped<IAccountController> DirectAddAccount(string email, string refreshToken)
            {
                Require.False(_owner._accountHandlers.ContainsKey(email));

                // No access token is known here, so an empty one is passed.
                FinishSignIn(
                    new RefreshToken { Token = refreshToken },
                    new AccessToken(),
                    email);
                return GetAccountScope();
            }

            public async Task<Scoped<IAccountController>> DirectAddAccountViaAuthCodeAsync(
                string authCode)
            {
                RefreshTokenResult refreshTokenResult =
                    await _owner._loginHandler.ObtainNewRefreshTokenAsync(
                        authCode, localhostUrl: "", "");

                if (refreshTokenResult.ErrorCode != null)
                {
                    _log.Error("Error fetching refresh token using auth code. An account can't be added.");
                    return Scoped<IAccountController>.Invalidated;
                }

                _log.Info($"Exchanged auth code for refresh token, result: {refreshTokenResult.ErrorCode}");

                return DirectAddAccount(refreshTokenResult.Email, refreshTokenResult.RefreshToken.Token);
            }

            public Scoped<IAccountController> GetAccountScope()
            {
                return _accountScope.Scope.GetEnclosingAccountScope();
            }

            public void FinishSignIn(RefreshToken refreshToken, AccessToken? accessToken, string email)
            {
                // No-op if this it has already been called or an IScopeInvalidationReason already exists.
                if (!_accountScope.Scope.IsPending)
                {
                    return;
                }

                // GetOrAdd checks and registers in one step: a new email stores this handler and
                // returns it, while a known email returns the handler already there.
                SingleAccountHandler? existingAccountHandler =
                    _owner._accountHandlers.GetOrAdd(email, this);
                if (existingAccountHandler != null && !existingAccountHandler.Equals(this))
                {
                    _log.Warn($"An account with the email {email:PII} was already added.");

                    // For a re-auth the existing account keeps its scope and takes the new
                    // credentials, and this candidate is invalidated with a reason that points at
                    // the existing scope.
                    existingAccountHandler.UpdateCredentials(refreshToken, accessToken);

                    // Record a login event. There is no login event when adding an account that
                    // already exists and has a valid refresh token, so logging here records an
                    // event in this case of re-auth.
                    ((ScopeHost)_owner).WhenActive(existingAccountHandler.GetAccountScope())
                        .BlockingCall(accountController =>
                            accountController.RecorderLogger.LogInstantEvent(
                                BattlestarEventCode.LoginEvent,
                                _owner._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails()));

                    InvalidateAccountScope(new DuplicateAccountReason
                    {
                        DuplicateScopedAccount = existingAccountHandler.GetAccountScope()
                    });
                    return;
                }

                // A new account starts not onboarded; a missing access token is stored as an empty
                // token that expires at tick 0.
                PersistedAccountsState.Types.EncryptedAccount accountData = new()
                {
                    Email = email,
                    RefreshToken = refreshToken.Token,
                    IsOnboarded = false,
                    AccessTokenData = new PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData
                    {
                        AccessToken = accessToken?.Token ?? "",
                        AccessTokenExpirationTimeUtcTicks = accessToken?.ExpirationTimeUtcTicks ?? 0
                    }
                };

                // Passing accountData as the initial value creates the email's entry in the
                // persisted state, and the next split does the same in the published state.
                MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount>
                    encryptedAccount = _owner._internalState.SplitControl(
                        s => s.Accounts[email], accountData,
                        (_, returnContext) => OnInternalStateReturn(returnContext, email));
                MutableProtoObservable<AccountsState.Types.Account> publishedAccount
                    = _owner._publishedState.SplitControl(
                        s => s.Accounts[email], accountData.ToPublishedAccount());

                _accountScope.Scope.Activate(email, encryptedAccount, publishedAccount);
                _log.Info($"An account with email {email:PII} has been activated.");
            }

            internal void UpdateCredentials(RefreshToken refreshToken, AccessToken? accessToken)
            {
                _accountScope.Scope.UpdateCredentials(refreshToken, accessToken);
            }

            public void InvalidateAccountScope<TReason>() where TReason : SingletonReason<TReason>, new()
            {
                _accountScope.Invalidate<TReason>();
            }

            public void InvalidateAccountScope(IScopeInvalidationReason scopeInvalidationReason)
            {
                _accountScope.Invalidate(scopeInvalidationReason);
            }

            internal Task<bool> ProcessAllStateChangesAsync()
            {
                AccountScope scope = _accountScope.Scope;
                return scope.ProcessAllStateChangesAsync();
            }

            private void OnInternalStateReturn(object returnContext, string email)
            {
                // Only the safe-remove return context removes the account; any other hand-back is
                // ignored.
                if (AccountScope.SafeRemoveAccountReturnContext != returnContext)
                {
                    return;
                }

                // The handler leaves the map first, so the new foreground pick below can't choose
                // the account being removed.
                _owner._accountHandlers.TryRemove(email, out var _);

                string newForegroundAccountEmail;

                using (_owner._internalState.Mutate(out PersistedAccountsState internalState))
                {
                    internalState.Accounts.Remove(email);
                    if (internalState.ForegroundAccountEmail.Equals(email))
                    {
                        // Picks the smallest remaining email: removing foreground "b" with "c" and
                        // "a" left gives "a"; with none left it is "".
                        internalState.ForegroundAccountEmail =
                            _owner._accountHandlers.Keys.OrderBy(e => e).FirstOrDefault() ?? "";
                        _log.Info($"Setting a new foreground account to",
                            $"\"{internalState.ForegroundAccountEmail:PII}\"");
                    }

                    newForegroundAccountEmail = internalState.ForegroundAccountEmail;
                }

                using (_owner._publishedState.Mutate(out AccountsState publishedState))
                {
                    publishedState.Accounts.Remove(email);
                    // The published foreground email is copied from the persisted one, so the two
                    // stay equal.
                    publishedState.ForegroundAccountEmail = newForegroundAccountEmail;
                }

                // Fires only after both states have dropped the account.
                _owner.AccountRemoved?.Invoke(_owner, email);
            }
        }
    }
}
