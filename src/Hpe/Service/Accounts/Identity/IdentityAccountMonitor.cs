using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Identity.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Utils;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Identity {
    /// <summary>
    /// Monitors changes to refresh tokens of a particular account; and then attempts to notify
    /// the external account manager about accounts that need to be kept in sync.
    /// </summary>
    public partial class IdentityAccountMonitor : Scope {
        /// <summary>
        /// Factory for deduplicating common parameters used to construct an
        /// <see cref="IdentityAccountMonitor"/>.
        /// </summary>
        public class Factory {
            private readonly IIdentityModule _identityModule;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly IAccountsDetailsProvider _accountsDetailsProvider;

            public Factory(IIdentityModule identityModule, IPhenotypeModule phenotypeModule, IAccountsDetailsProvider accountsDetailsProvider) {
                _identityModule = identityModule;
                _phenotypeModule = phenotypeModule;
                _accountsDetailsProvider = accountsDetailsProvider;
            }

            public IdentityAccountMonitor Create(
                IRecorderLogger accountRecorderLogger,
                MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.IdentityId> identityIdState,
                string email,
                AsyncStateChangeEnumerable<string> refreshTokenProvider)
                => new IdentityAccountMonitor(
                    _identityModule,
                    _phenotypeModule,
                    _accountsDetailsProvider,
                    accountRecorderLogger,
                    identityIdState,
                    email,
                    refreshTokenProvider);
        }

        #region Constructor and private fields

        private static readonly Logger _log = Logger.ForEnclosingType();

        // The timeout for making a request to the external account manager.
        private static readonly TimeSpan _defaultExternalAccountManagerRequestsTimeout = TimeSpan.FromSeconds(20);

        private readonly IIdentityModule _identityModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IRecorderLogger _accountRecorderLogger;
        private readonly string _email;
        private readonly AsyncStateChangeEnumerable<string> _refreshTokenProvider;
        private readonly IAccountsDetailsProvider _accountsDetailsProvider;

        // Root-scope mutable observable corresponding to the account id of this external account.
        private readonly MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.IdentityId> _identityIdState;

        private IIdentityController _identityController;
        private IPhenotypeFlagsController _phenotypeFlagsController;

        // Tracks the last phenotype accounts sync feature flag's value. Whenever it
        // transitions to true, it attempts to sync the accounts to the new accounts
        // management system.
        private AtomicBoolean _accountsSyncFlagValue = new AtomicBoolean { Value = false };

        // The last observed refresh token
        private string _lastObservedRefreshToken = "";

        /// <summary>
        /// The base scope gets no parent here, while identityIdState is handed back to its parent
        /// on invalidation.
        /// </summary>
        [AutoFactory]
        internal IdentityAccountMonitor(
            [Injected] IIdentityModule identityModule,
            [Injected] IPhenotypeModule phenotypeModule,
            [Injected] IAccountsDetailsProvider accountsDetailsProvider,
            IRecorderLogger accountRecorderLogger,
            MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.IdentityId> identityIdState,
            string email,
            AsyncStateChangeEnumerable<string> refreshTokenProvider)
            : base(null) {
            _identityModule = Require.NotNull(identityModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _accountRecorderLogger = Require.NotNull(accountRecorderLogger);
            _identityIdState = Require.NotNull(identityIdState);
            _accountsDetailsProvider = Require.NotNull(accountsDetailsProvider);

            // Email and refresh token provider are not null-checked. A null email never matches a
            // listed account by email.
            _email = email;
            _refreshTokenProvider = refreshTokenProvider;
        }
        #endregion

        #region Overrides

        /// <inheritdoc/>
        protected override async Task OnActivatingAsync() {
            (_identityController, _phenotypeFlagsController) = await AddGuardiansAsync(
                _identityModule.IdentityController,
                _phenotypeModule.FlagsController);
            // The flag's starting value is seeded before the refresh handler is attached, so only
            // a later false-to-true change counts as a transition. A flag that is already on at
            // activation starts no sync here.
            _accountsSyncFlagValue.GetAndSet(_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableAccountsSync);
            // Detached in OnInvalidated, which relies on _phenotypeFlagsController having been set
            // here.
            _phenotypeFlagsController.OnFlagsRefreshed += OnPhenotypeFlagsRefreshed;
        }

        /// <inheritdoc/>
        protected override Task OnActiveAsync() {
            // We first want to listen for all refresh token for this account; we need to update
            // the external account manager when refresh tokens for this account change.
            return ObserveRefreshTokenUpdatesToSyncAccountAsync();
        }

        private void OnPhenotypeFlagsRefreshed(object sender, EventArgs e) {
            // Each refresh updates the stored value, but work starts only on the step from false
            // to true. Refreshes that leave the flag on do nothing.
            if (!_accountsSyncFlagValue.UpdateAndCheckForTransitionToTrue(_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableAccountsSync)) {
                return;
            }

            // The token starts as an empty string, so a flag turned on before any token is stored
            // is reported as an invalid-argument add failure.
            if (string.IsNullOrEmpty(_lastObservedRefreshToken)) {
                _log.Error($"Detected attempt to add external account with an empty refresh token.");
                _accountRecorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_ADD_FAILURE,
                    (int)IdentityErrorCode.EM_ERROR_INVALID_ARGUMENT,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                return;
            }

            // We launch a background operation that adds this account to the external account
            // manager unless it is already there.
            BackgroundOperations.Add(TryAddAccountToExternalAccountsManagerIfNotAddedBeforeAsync(_lastObservedRefreshToken));
        }

        /// <inheritdoc/>
        protected override void OnInvalidated() {
            // Unsubscribe first so a flag refresh cannot start a new add while the scope is
            // shutting down.
            _phenotypeFlagsController.OnFlagsRefreshed -= OnPhenotypeFlagsRefreshed;
            // If we became invalidated because of an account removal, we most probably don't need
            // to report the refresh token update (because the refresh token will be cleared).
            // Additionally, we can also tell the external account manager that we want to remove
            // this account because it'll prevent anybody else from adding the account.
            if (FindInvalidationReason() is AccountRemovedReason) {
                // The id is read before control returns to the parent, because the removal runs
                // later on a background task.
                var accountId = _identityIdState.GetCurrentState()?.Id;
                BackgroundOperations.Add(Task.Run(() => TryRemoveAccountFromExternalAccountsManagerAsync(accountId)));
                // On account removal the state is copied to the parent, merging only if the parent
                // has not changed meanwhile. Otherwise control is returned with the default mode.
                _identityIdState.ReturnControlToParent(ReturnControlMode.CopyToParentAndMergeIfNotChanged);
            } else {
                _identityIdState.ReturnControlToParent();
            }
        }

        #endregion

        #region Account notification routines

        /// <summary>
        /// Forcibly ensures that we've created this account within the external accounts manager;
        /// if we don't manage to do so; undo everything to make this account "extracted"
        /// because we don't want to keep this account in a partially created state.
        /// </summary>
        private async Task ForciblyAddAccountOrRemoveAccountIfFailsAsync(string refreshToken) {
            // An add that times out or fails with an IdentityException returns false. Any other
            // exception propagates and skips the cleanup below.
            if (await AddAccountToExternalAccountsManagerAsync(refreshToken)) {
                // Succeeded at adding this account; stop here.
                return;
            }

            // We couldn't add this account; recover by sending a request to remove it. We're not going to monitor
            // the success of this request because it isn't our responsibility to fix the external accounts manager.
            _log.Warn($"Unable to forcibly add an account to the externals account manager.",
                $"Sending request to remove account to sanitize the external accounts manager.");
            var accountId = _identityIdState.GetCurrentState()?.Id;
            // With no known id nothing is sent; the remove method would reject an empty id anyway.
            if (!string.IsNullOrEmpty(accountId)) {
                await TryRemoveAccountFromExternalAccountsManagerAsync(accountId);
            }
        }

        /// <summary>
        /// Checks if this account is already in the external account manager; if not
        /// sends an account add request. Note: this method only attempts the requests once
        /// without any retry.
        /// </summary>
        private async Task TryAddAccountToExternalAccountsManagerIfNotAddedBeforeAsync(string refreshToken) {
            // A lookup that fails or times out returns false, so an add is still attempted. The
            // add can then duplicate an account that already exists.
            if (await IsAccountInExternalAccountsManagerAsync()) {
                return;
            }

            await AddAccountToExternalAccountsManagerAsync(refreshToken);
        }

        /// <summary>
        /// Checks if the account is already in the external accounts manager before the timeout; the
        /// method returns immediately on success.
        /// </summary>
        private async Task<bool> IsAccountInExternalAccountsManagerAsync() {
            try {
                _log.Debug($"Finding account {_email:PII} in the external accounts manager.");
                // Linked to InvalidationToken so the request stops when this scope is invalidated,
                // as well as after the 20-second timeout.
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(InvalidationToken);
                cancellationTokenSource.CancelAfter(_defaultExternalAccountManagerRequestsTimeout);

                var accounts = await _identityController.ListAccountsAsync(cancellationTokenSource.Token);
                // Accounts are matched by email with ordinal string equality, and the first match
                // wins. A found account's id is committed so later removal can use it.
                var accountIdentity = accounts.FirstOrDefault(identityAccount => identityAccount.Email == _email);
                if (accountIdentity != null) {
                    _identityIdState.Commit(new PersistedAccountsState.Types.EncryptedAccount.Types.IdentityId {
                        Id = accountIdentity.AccountId
                    });
                    _log.Debug($"Account found in the external accounts manager.");
                    return true;
                }

                return false;
            } catch (OperationCanceledException) {
                // This catch covers both the timeout and invalidation of the scope, and logs both
                // as a timeout.
                _log.Error($"The account couldn't be found in the external accounts manager before the timeout.");
                return false;
            } catch (IdentityException exception) {
                _log.Error($"Can't find account in the external accounts manager: {exception}");
                return false;
            }
        }

        /// <summary>
        /// Attempts to add this account into the external accounts manager before the timeout;
        /// the method returns immediately on success.
        /// </summary>
        /// <returns>true if the account was received to the external accounts manager.</returns>
        private async Task<bool> AddAccountToExternalAccountsManagerAsync(string refreshToken) {
            try {
                _log.Debug($"Adding account to the external accounts manager.");
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(InvalidationToken);
                cancellationTokenSource.CancelAfter(_defaultExternalAccountManagerRequestsTimeout);

                // The start event is logged before the call, so every success or failure event
                // follows a start event. A timeout logs no failure event.
                _accountRecorderLogger.LogInstantEvent(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_STARTED_ADDING_ACCOUNT,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                var accountId = await _identityController.AddExternalAccountAsync(
                    refreshToken,
                    cancellationTokenSource.Token);

                // The id is committed only after the manager returns it. A failed or cancelled add
                // leaves the previous id in place.
                _identityIdState.Commit(new PersistedAccountsState.Types.EncryptedAccount.Types.IdentityId {
                    Id = accountId
                });
                _log.Info($"Account added to the external accounts manager.");
                _accountRecorderLogger.LogInstantEvent(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_ADD_SUCCESS,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                return true;
            } catch (OperationCanceledException) {
                _log.Error($"The account couldn't be added to the external accounts manager before the ",
                    $"timeout.");
                return false;
            } catch (IdentityException exception) {
                _log.Error($"Can't add account to the external accounts manager: {exception}");
                // The error code is widened to long here, while the empty-token path in
                // OnPhenotypeFlagsRefreshed passes an int.
                _accountRecorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_ADD_FAILURE,
                    (long)exception.ErrorCode,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                return false;
            }
        }

        /// <summary>
        /// Attempts to remove this account from the external account manager; the method returns
        /// after its timeout. Note: this method only tries this operation once without any retries
        /// for now.
        /// </summary>
        private async Task TryRemoveAccountFromExternalAccountsManagerAsync(string accountId) {
            // Removal is gated on the flag's current value, not the stored one. With sync off, a
            // sign-out sends nothing and the account stays in the manager.
            if (!_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableAccountsSync) {
                _log.Warn($"Attempt to remove an account but the feature is disabled.");
                return;
            }

            if (string.IsNullOrEmpty(accountId)) {
                _log.Error($"Attempt to remove an account with empty account id.");
                return;
            }

            try {
                _log.Debug($"Removing account from the external accounts manager.");
                // Unlike the add and lookup paths, this source is not linked to InvalidationToken,
                // because removal runs after invalidation. It is bounded only by the 20-second
                // timeout and is not disposed.
                var cancellationTokenSource = new CancellationTokenSource(_defaultExternalAccountManagerRequestsTimeout);

                _accountRecorderLogger.LogInstantEvent(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_STARTED_REMOVING_ACCOUNT,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                await _identityController.RemoveAccountAsync(accountId, cancellationTokenSource.Token);
                _log.Info($"Account removed from the external accounts manager.");
                _accountRecorderLogger.LogInstantEvent(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_REMOVE_SUCCESS,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            } catch (OperationCanceledException) {
                // A timeout logs no REMOVE_FAILURE event, so the metrics show a start event with
                // no outcome.
                _log.Error($"Timed out removing account from the external accounts manager");
            } catch (IdentityException e) {
                _log.Error($"Can't remove account from the external accounts manager: {e}");
                _accountRecorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.EXTERNAL_ACCOUNTS_MANAGER_REMOVE_FAILURE,
                    (long)e.ErrorCode,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            }
        }
        #endregion
    }
}
