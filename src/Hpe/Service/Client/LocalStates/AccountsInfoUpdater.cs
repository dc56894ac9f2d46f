/*
 * Keeps a local AccountsInfo state in step with the accounts module by counting onboarded accounts
 * each time the accounts state reports a change. A Factory pairs the injected accounts module with
 * an observable supplied by the caller. StartAsync then runs the update loop until its token is
 * cancelled.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Client.V1;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Client.LocalStates
{
    /// <summary>
    /// Listens for accounts state updates and updates accounts info local state.
    /// </summary>
    public sealed class AccountsInfoUpdater : ILocalStateUpdater
    {
        private readonly IAccountsModule _accountsModule;
        private readonly MutableProtoObservable<AccountsInfo> _accountsInfoLocalState;

        [AutoFactory]
        public AccountsInfoUpdater(
            [Injected] IAccountsModule accountsModule,
            MutableProtoObservable<AccountsInfo> accountsInfoLocalState)
        {
            _accountsModule = Require.NotNull(accountsModule);
            _accountsInfoLocalState = Require.NotNull(accountsInfoLocalState);
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancelToken) => UpdateAccountsInfoAsync(cancelToken);

        private async Task UpdateAccountsInfoAsync(CancellationToken cancelToken)
        {
            // Each yielded value is the number of accounts whose IsOnboarded is set; for example,
            // three accounts with two onboarded yield 2. The loop ends when cancelToken fires or
            // the change stream completes.
            await foreach (int numOnboardedAccounts in _accountsModule.AccountsState.AllChangesOfAsync(state => state.Accounts.Values.Count(account => account.IsOnboarded), cancelToken))
            {
                // A whole new message is committed each time, so any other AccountsInfo fields
                // stay at their defaults.
                _accountsInfoLocalState.Commit(new AccountsInfo
                {
                    NumOnboardedAccounts = numOnboardedAccounts
                });
            }
        }

        /// <summary>
        /// Factory implementation to allow creating LocalState updaters.
        /// </summary>
        public class Factory
        {
            private readonly IAccountsModule _accountsModule;

            /// <summary>
            /// Only dependency injected parameter.
            /// </summary>
            public Factory(IAccountsModule accountsModule)
            {
                // Not null-checked here; a null module is rejected by the updater's constructor
                // when Create runs.
                _accountsModule = accountsModule;
            }

            /// <summary>
            /// Creates an instance of AccountsInfoUpdater.
            /// </summary>
            public AccountsInfoUpdater Create(MutableProtoObservable<AccountsInfo> accountsInfoLocalState)
            {
                return new AccountsInfoUpdater(
                    _accountsModule,
                    accountsInfoLocalState);
            }
        }
    }
}
