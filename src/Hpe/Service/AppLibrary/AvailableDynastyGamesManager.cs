using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.AppLibrary
{
    // This is the core part of data layer responsible for holding dynasty games runtime memory
    // AvailableDynastyGamesManager is IDisposed when it goes out of scope. 
    // All services that use this Manager will have same lifetime as it
    public class AvailableDynastyGamesManager : ScopeHosted,
        IAvailableDynastyGamesManagerTestInterface, IAvailableDynastyGamesManager
    {
        /// <summary>
        /// Cache keys are account emails; an account removal event drops its entry.
        /// </summary>
        private const string AvailableDynastyGamesCacheName = "AVAILABLE_DYNASTY_GAMES";
        private const int DynastyFetchAttempts = 3;

        // This should be applied to CacheItem objects to make sure they are refreshed before the actual expiry time
        private const int CacheExpiryTimeBufferInSecs = 600;

        /// <summary>
        /// Floor for the expiry below, so a refresh time shorter than the buffer gives a zero span
        /// instead of a negative one.
        /// </summary>
        private const int MinExpirationTimeSecs = 0;

        private readonly IAccountsModule _accountsModule;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IClock _clock;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly MemoryCache _availableDynastyGamesPerEmail =
            new MemoryCache(name: AvailableDynastyGamesCacheName);

        private static readonly Logger _log = Logger.ForEnclosingType();

        public AvailableDynastyGamesManager(IAccountsModule accountsModule,
            IGatewayClientModule gatewayClientModule, IClock clock, IPhenotypeModule phenotypeModule) : base()
        {
            _accountsModule = Require.NotNull<IAccountsModule>(accountsModule);
            _gatewayClientModule = Require.NotNull<IGatewayClientModule>(gatewayClientModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _clock = Require.NotNull<IClock>(clock);

            // Unsubscribed when the host scope is invalidated so the accounts module does not keep
            // this instance alive.
            _accountsModule.AccountRemoved += DeleteCacheOnAccountRemoved;
            HostInvalidationToken.Register(() =>
            {
                _accountsModule.AccountRemoved -= DeleteCacheOnAccountRemoved;
            });
        }

        private void DeleteCacheOnAccountRemoved(object unused, string email)
        {
            _availableDynastyGamesPerEmail.Remove(email);
        }

        /**
         * Fetches all the available dynasty games. Currently, this doesn't write to the Cache.
         * But this will be the core datalayer to fetch the dynasty games list.
         */
        private async Task<List<DynastyGame>> FetchDynastyGamesFromPlayGatewayServiceAsync(string email, CancellationToken cancellationToken)
        {
            // Up to three attempts; every exception, cancellation included, is logged and retried,
            // and null is returned after the last failure.
            int attempt = 1;
            while (attempt <= DynastyFetchAttempts)
            {
                try
                {
                    Scoped<IAccountController> account = _accountsModule.GetAccountScope(email: email);

                    Scoped<IAuthenticatedAccountController> authenticatedAccount =
                        await WhenActive(account).BlockingReturn(account => account.GetAuthenticatedScope());

                    return await WhenActive(authenticatedAccount)
                        .AsyncReturn(async (authenticatedAccountController, accountInvalidationToken) =>
                        {
                            // Cancels the gateway call when the caller cancels, the host scope
                            // ends or the account scope is invalidated.
                            using var cancellation = LinkedCancellationToken.Create(cancellationToken, HostInvalidationToken);
                            using var accountCancellation = LinkedCancellationToken.Create(accountInvalidationToken, cancellation);
                            List<DynastyGame> dynastyGames = await _gatewayClientModule.GetDynastyGamesAsync(
                                authenticatedAccountController, accountCancellation);
                            // Turns a late account invalidation into an exception so stale results
                            // are not returned for a removed account.
                            accountCancellation.Token.ThrowIfCancellationRequested();
                            return dynastyGames;
                        });
                }
                catch (Exception exception)
                {
                    _log.Warn(FormattableStringFactory.Create(
                        "Unable to retrieve Dynasty games for account {0:PII}, {1}", email, exception));
                }

                attempt++;
            }

            return null;
        }

        /**
         * 1. Checks the cache if the results are available for the given account. 
         * 2. If cache is empty, then it makes the call to get available dynasty games from Play Gateway service and 
         *    updates the cache with prefetched results
         */
        public async Task<List<DynastyGame>> GetAvailableDynastyGamesAsync(string email, CancellationToken cancellationToken = default)
        {
            // A missing or expired entry yields null and falls through to a fetch; concurrent
            // callers may each fetch and the last Set wins.
            if (_availableDynastyGamesPerEmail[email] is List<DynastyGame> availableDynastyGames)
            {
                return availableDynastyGames;
            }

            List<DynastyGame> dynastyGames =
                await FetchDynastyGamesFromPlayGatewayServiceAsync(email, cancellationToken);

            // Failed fetches are not cached, so the next call tries the gateway again.
            if (dynastyGames == null)
            {
                // This should return empty list as other code uses this to iterate through the games
                // Returning null makes code will fail in all the products that use this
                return new List<DynastyGame>();
            }

            var pcGameLibraryRefreshTime = await WhenActive(_phenotypeModule.FlagsController).BlockingReturn(
                    f => f.Flags.AppLibraryFeature.PcLibraryRefreshTimeSeconds);

            // With a refresh time of 3600 s the entry expires after 3000 s; with 300 s it expires
            // immediately.
            var expirationTimeSpan = System.TimeSpan.FromSeconds(
                    System.Math.Max(MinExpirationTimeSecs, 
                                    pcGameLibraryRefreshTime - CacheExpiryTimeBufferInSecs
                    )
                );

            // Expiry is absolute from the injected clock, so reads do not extend an entry's life.
            _availableDynastyGamesPerEmail.Set(
                    new CacheItem(key: email, value: dynastyGames),
                    new CacheItemPolicy
                    {
                        AbsoluteExpiration = _clock.UtcNow + expirationTimeSpan
                    }
                );
   
            return dynastyGames;
        }

        /// <summary>
        /// Clears the existing cache and attempts to fetch the dynasty games again.
        /// Used during the flow when package cannot be downloaded and we want to 
        /// refresh the download offer to get the correct updated wpk.
        /// </summary>
        /// <param name="email"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task ClearCacheAndFetchDynastyGamesAgainAsync(string email, CancellationToken cancellationToken = default)
        {
            _log.Info(FormattableStringFactory.Create("Clearing Dynasty games cache for account {0:PII}.", email));
            _availableDynastyGamesPerEmail.Remove(email);
            _log.Info(FormattableStringFactory.Create("Fetching fresh response for dynasty games from play gateway service for {0:PII}.", email));
            // Result is discarded; callers read the refreshed list through the cache or a later
            // call.
            await GetAvailableDynastyGamesAsync(email, cancellationToken);
        }

        // Test interface should make direct access to the underlying cache
        List<DynastyGame> IAvailableDynastyGamesManagerTestInterface.GetCachedDynastyGamesOrNull(string email)
            => _availableDynastyGamesPerEmail[email] as List<DynastyGame>;
    }
}
