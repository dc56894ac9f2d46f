/*
 * Wraps another IAccountsStorage and prunes not-yet-onboarded accounts from a loaded state that
 * holds several accounts. Each removal logs an event and starts a refresh token revocation. The
 * pruned state is then saved back through the wrapped storage and returned. Saves pass straight
 * through, and the Factory supplies the recorder module and token revoker to each new instance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Accounts.Auth.Api;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Accounts.Storage
{
    public class NonOnboardedAccountCleanupDecorator : IAccountsStorage
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IAccountsStorage _accountsStorage;
        private readonly IRecorderModule _recorderModule;
        private readonly IRefreshTokenRevoker _refreshTokenRevoker;

        [AutoFactory]
        private NonOnboardedAccountCleanupDecorator(
            [Injected] IRecorderModule recorderModule,
            [Injected] IRefreshTokenRevoker refreshTokenRevoker,
            IAccountsStorage accountsStorage)
        {
            this._recorderModule = Require.NotNull(recorderModule);
            this._refreshTokenRevoker = Require.NotNull(refreshTokenRevoker);
            this._accountsStorage = Require.NotNull(accountsStorage);
        }

        public PersistedAccountsState LoadInitialState()
        {
            PersistedAccountsState accountsState = this._accountsStorage.LoadInitialState();

            // Pruning only runs with two or more accounts, so a lone account is kept even if it is
            // not onboarded. Example: {a onboarded, b not} becomes {a}, while {b} alone is
            // unchanged.
            if (accountsState.Accounts.Count > 1)
            {
                accountsState = this.RemoveNonOnboardedAccounts(accountsState);
            }

            return accountsState;
        }

        private PersistedAccountsState RemoveNonOnboardedAccounts(PersistedAccountsState initialState)
        {
            // Enumerates the original while removing from the clone, so the map being iterated is
            // never modified.
            PersistedAccountsState result = initialState.Clone();
            foreach (var account in initialState.Accounts.Values.Where((PersistedAccountsState.Types.EncryptedAccount account) => !account.IsOnboarded))
            {
                _log.Info($"Removing non-onboarded account: {account.Email}");

                // Removes by Email, which matches the map key where states are keyed by email, as
                // ToAccountsState writes them.
                result.Accounts.Remove(account.Email);

                this._recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
                     BattlestarEventCode.AUTH_BRIDGE_NON_ONBOARDED_USER,
                     activity: NonOnboardedAccountCleanupActivity.Removal,
                     details: result.ToAccountsDetails());

                // Started without awaiting, so revocations run alongside the save and the return
                // of the state.
                this.RevokeRefreshTokenForRemovedAccountAsync(account.RefreshToken);
            }

            // Also not awaited. The pruned state is returned before the save completes.
            this.SaveStateAsync(result);
            return result;
        }

        private async Task RevokeRefreshTokenForRemovedAccountAsync(string refreshToken)
        {
            // Stays false when the revoker throws, so an exception is recorded as a failure event.
            bool isRevoked = false;

            try
            {
                isRevoked = await this._refreshTokenRevoker.RevokeAsync(refreshToken);
            }
            catch (Exception ex)
            {
                _log.Warn($"Error revoking refresh token: {OAuthExchange.GetErrorLogMessage(ex)}");
            }

            this._recorderModule.GlobalRecorderLogger.LogInstantEvent(
                isRevoked ? 
                    BattlestarEventCode.AUTH_BRIDGE_REVOKE_TOKEN_SUCCESS : 
                    BattlestarEventCode.AUTH_BRIDGE_REVOKE_TOKEN_FAILURE);
        }

        public Task SaveStateAsync(PersistedAccountsState state)
           => this._accountsStorage.SaveStateAsync(state);

        public class Factory
        {
            private readonly IRecorderModule _recorderModule;

            private readonly IRefreshTokenRevoker _refreshTokenRevoker;

            public Factory(
                IRecorderModule recorderModule,
                IRefreshTokenRevoker refreshTokenRevoker)
            {
                this._recorderModule = recorderModule;
                this._refreshTokenRevoker = refreshTokenRevoker;
            }

            public NonOnboardedAccountCleanupDecorator Create(IAccountsStorage accountsStorage)
            {
                return new NonOnboardedAccountCleanupDecorator(
                    this._recorderModule,
                    this._refreshTokenRevoker,
                    accountsStorage);
            }
        }
    }
}
