/*
 * Builds, for the active identity controller, the chain of IAccountsStorage decorators that
 * callers use. The shared AccountsStorage is the innermost layer.
 * NonOnboardedAccountCleanupDecorator wraps it, AuthStoragePurgeDecorator wraps that together with
 * a freshly created AuthStorage, and GdsAccountsStorageDecorator is outermost. A LoadInitialState
 * call therefore passes inward to AccountsStorage, and each layer sees the state the inner layers
 * return.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Auth.AuthBridge;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Identity.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;
using static Google.Play.Games.Encryption.EncryptionManager;

namespace Google.Hpe.Service.Accounts.Storage
{
    /// <summary>
    ///     Acts as a factory for IAccountsStorage implementations.
    /// </summary>
    public class CredentialsStorageProvider : ScopeHosted, ICredentialsStorageProvider
    {
        private readonly IRecorderModule _recorderModule;

        private readonly AuthStoragePurgeDecorator.Factory _authStoragePurgeDecoratorFactory;
        private readonly GdsAccountsStorageDecorator.Factory _gdsAccountsStorageDecoratorFactory;
        private readonly NonOnboardedAccountCleanupDecorator.Factory _nonOnboardedAccountsCleanupFactory;
        private readonly AccountsStorage _accountsStorage;
        private readonly AuthStorage.Factory _authStorageFactory;

        public CredentialsStorageProvider(
            IIdentityModule identityModule,
            IRecorderModule recorderModule,
            IDelayer delayer,
            AccountsStorage accountsStorage,
            AuthStorage.Factory authStorageFactory,
            NonOnboardedAccountCleanupDecorator.Factory nonOnboardedAccountCleanupFactory) : base(parent: null)
        {
            // Checked but not stored, since only its IdentityController is used below.
            Require.NotNull(identityModule);

            this._recorderModule = Require.NotNull(recorderModule);
            this._accountsStorage = Require.NotNull(accountsStorage);
            this._authStorageFactory = Require.NotNull(authStorageFactory);
            this._nonOnboardedAccountsCleanupFactory = Require.NotNull(nonOnboardedAccountCleanupFactory);

            this._gdsAccountsStorageDecoratorFactory = new GdsAccountsStorageDecorator.Factory(delayer);

            this._authStoragePurgeDecoratorFactory = new AuthStoragePurgeDecorator.Factory();

            // CreateAccountsStorage is handed to BlockingProvide as the provider and receives the
            // identity controller from WhenActive.
            this.ScopedAccountsStorage = this.WhenActive(identityModule.IdentityController)
                .BlockingProvide<IAccountsStorage>(this.CreateAccountsStorage);
        }

        /// <inheritdoc />
        public Scoped<IAccountsStorage> ScopedAccountsStorage { get; }

        private IAccountsStorage CreateAccountsStorage(IIdentityController identityController)
        {
            IRecorderLogger recorderLogger = this._recorderModule.GlobalRecorderLogger;
            // A new AuthStorage is made for each chain, while the AccountsStorage instance is
            // shared by all of them.
            IAuthStorage authStorage = this._authStorageFactory.Create(recorderLogger);
            IAccountsStorage upcomingAccountsStorage = this._accountsStorage;

            IAccountsStorage cleanedupAccountsStorage =
                    this._nonOnboardedAccountsCleanupFactory.Create(upcomingAccountsStorage);

            IAccountsStorage purgedAccountsStorage = this._authStoragePurgeDecoratorFactory.Create(
                accountsStorage: cleanedupAccountsStorage,
                authStorage: authStorage,
                recorderLogger: recorderLogger);
            
            // The GDS decorator is outermost, so the account sync it starts runs on the state
            // after non-onboarded cleanup and the purge layer have processed it.
            return this._gdsAccountsStorageDecoratorFactory.Create(
                accountsStorageWrappee: purgedAccountsStorage,
                identityController: identityController, 
                recorderLogger: recorderLogger);
        }
    }
}
