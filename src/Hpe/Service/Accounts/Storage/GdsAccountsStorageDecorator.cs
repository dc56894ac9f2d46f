/*
 * Passes loads and saves through to a wrapped IAccountsStorage. After each load it starts a
 * background sync that makes the identity controller's account list match the loaded state's
 * accounts by email. The sync is not awaited. Its task is kept and exposed only through the test
 * interface. All sync steps share one cancellation token that fires after one minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Identity.Api;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Accounts.Storage
{
    /// <summary>
    ///     This is a decorator type for an IAccountsStorage wrapee. GdsAccountsStorageDecorator's responsibility is to sync
    ///     the contents of wrapee's PersistedAccountsState object with GDS's persisted non-sign-in service binding info.
    /// </summary>
    public class GdsAccountsStorageDecorator : IGdsAccountsStorageDecoratorTestInterface
    {
        private readonly IAccountsStorage _accountsStorageWrappee;
        private readonly IIdentityController _identityController;
        private readonly IDelayer _delayer;
        private readonly IRecorderLogger _recorderLogger;
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Replaced on every LoadInitialState. Only the most recent sync task is reachable.
        /// </summary>
        private Task _syncAccountsTask;

        [AutoFactory]
        public GdsAccountsStorageDecorator(
            [Injected] IDelayer delayer,
            IAccountsStorage accountsStorageWrappee,
            IIdentityController identityController,
            IRecorderLogger recorderLogger)
        {
            this._accountsStorageWrappee = Require.NotNull(accountsStorageWrappee);
            this._identityController = Require.NotNull(identityController);
            this._delayer = Require.NotNull(delayer);
            this._recorderLogger = Require.NotNull(recorderLogger);
        }

        Task IGdsAccountsStorageDecoratorTestInterface.SyncAccountsTask => this._syncAccountsTask;

        public PersistedAccountsState LoadInitialState()
        {
            PersistedAccountsState state = this._accountsStorageWrappee.LoadInitialState();
            // Started without awaiting, so the state is returned while the sync may still be
            // running.
            this._syncAccountsTask = this.SyncGdsAccountsAsync(state);
            return state;
        }

        public Task SaveStateAsync(PersistedAccountsState state)
        {
            return _accountsStorageWrappee.SaveStateAsync(state);
        }

        private async Task SyncGdsAccountsAsync(PersistedAccountsState state)
        {
            var tokenSource = new CancellationTokenSource();
            // One token covers the whole sync, meaning the listing, every add and every remove
            // together share the one-minute limit.
            tokenSource.CancelAfterAsync(this._delayer, TimeSpan.FromMinutes(1));

            List<IdentityAccount> accountsInGDS;

            // If the listing is cancelled or fails with IdentityException, the sync stops with no
            // adds or removes. Other exception types end the task faulted.
            try
            {
                accountsInGDS = await this._identityController.ListAccountsAsync(tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"GDS account sync time out");
                return;
            }
            catch (IdentityException exception)
            {
                _log.Warn($"GDS failed to provide accounts: {exception}");
                return;
            }

            var emailsInGds = new HashSet<string>(accountsInGDS.Select((IdentityAccount gdsAccount) => gdsAccount.Email));

            // Pass one adds each local account missing from GDS. Example: local {a, b}, GDS {b,
            // c}: a is added, b is left alone, and c is handled in pass two.
            foreach (PersistedAccountsState.Types.EncryptedAccount account in state.Accounts.Values)
            {
                if (!emailsInGds.Contains(account.Email))
                {
                    // An account without a refresh token is not added; an error event is logged
                    // instead.
                    if(string.IsNullOrEmpty(account.RefreshToken))
                    {
                        _log.Error($"Detected attempt to add external account with an empty refresh token.");
                        this._recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.SERVICE_BINDING_ADDING_EXTERNAL_ACCOUNT_EMPTY_REFRESH_TOKEN_ERROR, errorType: 1, details: state.ToAccountsDetails());
                    }
                    else
                    {
                        this._recorderLogger.LogInstantEvent(BattlestarEventCode.SERVICE_BINDING_ADDING_EXTERNAL_ACCOUNT, state.ToAccountsDetails());
                        try
                        {
                            string gdsAccountId =
                                await this._identityController.AddExternalAccountAsync(account.RefreshToken, tokenSource.Token);
                            this._recorderLogger.LogInstantEvent(BattlestarEventCode.SERVICE_BINDING_ADDING_EXTERNAL_ACCOUNT_SUCCESS, state.ToAccountsDetails());
                            // Recording the new account here keeps the list current. A failed add
                            // is simply logged, and the loop moves on to the next account.
                            accountsInGDS.Add(new IdentityAccount
                            {
                                AccountId = gdsAccountId,
                                Email = account.Email
                            });
                        }
                        catch (OperationCanceledException)
                        {
                            _log.Warn($"Failed to add an account during the sync operation");
                        }
                        catch (IdentityException exception)
                        {
                            _log.Warn($"GDS failed to add an account: {exception}");
                            this._recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.SERVICE_BINDING_ADDING_EXTERNAL_ACCOUNT_ERROR, errorType: (int)exception.ErrorCode, details: state.ToAccountsDetails());
                        }
                    }
                }
            }

            // Pass two removes each GDS account whose email is not among the loaded accounts. In
            // the example above, c is removed.
            var emailsInGpg = new HashSet<string>(state.Accounts.Values.Select((PersistedAccountsState.Types.EncryptedAccount account) => account.Email));

            foreach (IdentityAccount account in accountsInGDS)
            {
                if (!emailsInGpg.Contains(account.Email))
                {
                    this._recorderLogger.LogInstantEvent(BattlestarEventCode.SERVICE_BINDING_REMOVING_STALE_ACCOUNT, state.ToAccountsDetails());
                    try
                    {
                        await this._identityController.RemoveAccountAsync(account.AccountId, tokenSource.Token);
                        this._recorderLogger.LogInstantEvent(BattlestarEventCode.SERVICE_BINDING_REMOVING_STALE_ACCOUNT_SUCCESS, state.ToAccountsDetails());
                    }
                    catch (OperationCanceledException)
                    {
                        _log.Warn($"GDS account sync cancelled");
                    }
                    catch (IdentityException exception)
                    {
                        _log.Warn($"GDS failed to sync accounts: {exception}");
                        this._recorderLogger.LogInstantEvent(BattlestarEventCode.SERVICE_BINDING_REMOVING_STALE_ACCOUNT_ERROR, state.ToAccountsDetails());
                    }
                }
            }

            // Reached after both passes even when individual adds or removes failed.
            _log.Debug("GDS accounts synced successfully");
        }

        public class Factory
        {
            private readonly IDelayer _delayer;

            public Factory(IDelayer delayer)
            {
                this._delayer = delayer;
            }

            public GdsAccountsStorageDecorator Create(IAccountsStorage accountsStorageWrappee, IIdentityController identityController, IRecorderLogger recorderLogger)
                => new GdsAccountsStorageDecorator(_delayer, accountsStorageWrappee, identityController, recorderLogger);
        }
    }

}
