/*
 * Saves and loads an AuthState as encrypted protobuf bytes in the credentials row of the data
 * store, stamped with an auth version number. Its nested Factory decides which encryption manager
 * each instance gets. It either builds and initializes a new wrapper around the "encryption_key"
 * file per Create call, or hands back one injected manager. Loading never throws: missing data, a
 * version mismatch or any exception all yield a fresh DefaultState.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;
using static Google.Play.Games.Encryption.EncryptionManager;

namespace Google.Hpe.Service.Accounts.Storage
{
#pragma warning disable CA1416

    /// <summary>
    /// Loads the authentication state from the database through IDataStore.  
    /// </summary>
    public class AuthStorage : IAuthStorage
    {
        public class Factory
        {
            private const string EncryptionKeyFileName = "encryption_key";

            private readonly Func<IRecorderLogger, IByteEncryptionManager> _byteEncryptionManagerProvider;
            private readonly IDataStore _dataStore;

            public Factory(IDataStore dataStore, IBattlestarEnvironment battlestarEnvironment)
                : this(dataStore)
            {
                // Each Create call through this constructor builds a new wrapper and calls
                // Initialize on it before use.
                _byteEncryptionManagerProvider = recorderLogger =>
                {
                    EncryptionManagerWrapper encryptionManagerWrapper = new EncryptionManagerWrapper(
                        battlestarEnvironment.LocalAppDataDir, EncryptionKeyFileName,
                        ReadErrorDescriptor.ShowLoginDialog, recorderLogger);

                    encryptionManagerWrapper.Initialize();
                    return encryptionManagerWrapper;
                };
            }

            /// <summary>
            /// Every Create call through this constructor reuses the same given manager, whatever
            /// recorder logger is passed.
            /// </summary>
            internal Factory(IDataStore dataStore, IByteEncryptionManager byteEncryptionManager) : this(dataStore)
            {
                _byteEncryptionManagerProvider = _ => byteEncryptionManager;
            }

            public IAuthStorage Create(IRecorderLogger recorderLogger)
                => Create(_byteEncryptionManagerProvider(recorderLogger), recorderLogger);

            /// <summary>
            /// This constructor sets only the data store, and the other constructors chain to it
            /// first. Built this way, the encryption manager provider is left unset.
            /// </summary>
            public Factory(IDataStore dataStore)
            {
                _dataStore = dataStore;
            }

            public AuthStorage Create(IByteEncryptionManager encryptionManager, IRecorderLogger recorderLogger)
                => new AuthStorage(_dataStore, encryptionManager, recorderLogger);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IByteEncryptionManager _encryptionManager;
        private readonly IDataStore _dataStoreRef;
        private readonly IRecorderLogger _recorderLogger;
        /// <summary>
        /// Written with every save and compared on load, so a credentials row written with a
        /// different number is discarded.
        /// </summary>
        private const int CurrentAuthVersionNumber = 1;

        [AutoFactory]
        private AuthStorage([Injected] IDataStore dataStore, IByteEncryptionManager encryptionManager,
            IRecorderLogger recorderLogger)
        {
            this._encryptionManager = Require.NotNull(encryptionManager);
            this._dataStoreRef = Require.NotNull(dataStore);
            this._recorderLogger = Require.NotNull(recorderLogger);
        }

        /// <summary>
        /// A new instance on each access, so a caller that changes the returned default cannot
        /// affect later callers.
        /// </summary>
        internal static AuthState DefaultState => new AuthState()
        {
            RefreshToken = new RefreshToken(),
            AccessToken = new AccessToken(),
            Email = "",
            OnboardingCompleted = false 
        };

        /// <summary>
        /// Loads the authentication state retrieved from the database through IDataStore.
        /// </summary>
        /// <returns>The authentication state, or the default if the data could not be retrieved for any reason.</returns>
        public AuthState LoadInitialAuthState()
        {
            try
            {
                CredentialsRowData creds = this._dataStoreRef.LoadCredentials();

                byte[] bytes = creds.EncryptedCredentials;

                // An empty blob means nothing was saved yet. A null blob throws here and falls to
                // the catch, which also returns the default.
                if (bytes.Length == 0)
                {
                    _log.Info("Credentials not found in DB");
                    return DefaultState;
                }

                byte[] decryptedBytes = _encryptionManager.Decrypt(bytes);
                AuthState authState = AuthState.Parser.ParseFrom(decryptedBytes);

                // The version check applies only to states with an email. Example: a stored
                // AuthVersion of 0 with an email set returns DefaultState, while an email-less
                // state passes whatever its version.
                if (!string.IsNullOrEmpty(authState.Email) && creds.AuthVersion != CurrentAuthVersionNumber)
                {
                    _log.Warn($"User had auth version {creds.AuthVersion} which differs",
                        $"from the current auth version {CurrentAuthVersionNumber}.");

                    return DefaultState;
                }

                _log.Info("Credentials read from DB");

                return authState;
            }
            catch (Exception ex)
            {

                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.AUTH_BRIDGE_READ_ACCOUNTS_STATE_ERROR, errorType: AuthBridgeErrorType.ReadCredentialsError);

                _log.Warn($"Error reading credentials from DB: {ex}");
                return DefaultState;
            }
        }

        /// <summary>
        /// Updates the authentication state at the database through IDataStore.
        /// </summary>
        public async Task SaveAuthStateAsync(AuthState authState)
        {
            // Sizes the buffer exactly with CalculateSize and serializes into it, then encrypts
            // the whole array.
            var data = new byte[authState.CalculateSize()];
            authState.WriteTo(new Google.Protobuf.CodedOutputStream(data));

            byte[] encryptedData = _encryptionManager.Encrypt(data);

            // Stamps the current version, so the next LoadInitialAuthState accepts this row.
            await this._dataStoreRef.SaveCredentialsAsync(
                new CredentialsRowData() { EncryptedCredentials = encryptedData, AuthVersion = CurrentAuthVersionNumber });

            _log.Info("Credentials written to DB");
        }
    }
}
