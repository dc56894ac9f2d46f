/*
 * Stores the whole Android users state as one encrypted protobuf blob in the data store and reads
 * it back. Load fetches the row, decrypts it, parses it and moves legacy string tokens into token
 * messages; an empty row or any failure yields an empty state instead of an exception. SaveAsync
 * runs the same steps in reverse: serialize, encrypt, write. Two legacy loaders read older
 * records: the system user's device id and consistency token, and a pending reset purchase auth
 * settings request. The nested Factory builds the storage around an encryption manager whose key
 * lives in a named file under the local app data dir.
 */
using System;
using System.Threading.Tasks;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.DataStore;
using Google.Hpe.Utils;
using Google.Protobuf;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Hpe.Service.Emulator;
using static Google.Play.Games.Encryption.EncryptionManager;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;
using static Google.Play.Games.Service.AndroidUsers.API.PersistedAndroidUsersState.Types;
using ProtoPersistedAndroidUser = Google.Play.Games.Service.AndroidUsers.API.PersistedAndroidUsersState.Types.PersistedAndroidUser;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.AndroidUsers
{
    public class AndroidUsersStorage : IAndroidUsersStorage
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IDataStore _dataStore;
        private readonly IByteEncryptionManager _encryptionManager;

        [AutoFactory]
        public AndroidUsersStorage(
            [Injected] IDataStore dataStore, IByteEncryptionManager encryptionManager)
        {
            _dataStore = Require.NotNull(dataStore);
            _encryptionManager = Require.NotNull(encryptionManager);
        }

        /// <summary>
        /// Failures in the store read, decryption or parsing are caught and logged, and the caller
        /// gets an empty state, the same result as a fresh start.
        /// </summary>
        public PersistedAndroidUsersState Load()
        {
            try
            {
                PersistedAndroidUsersStateRowData rowData =
                    _dataStore.LoadPersistedAndroidUsersStateRowData();

                byte[] encryptedPersistedAndroidUsersState = rowData.EncryptedPersistedAndroidUsersState;
                // An empty blob means nothing was ever saved, so Decrypt is not called at all.
                if (encryptedPersistedAndroidUsersState.Length == 0)
                {
                    _log.Info($"No Android users found in the DB.");
                    return new PersistedAndroidUsersState();
                }

                byte[] decryptedBytes =
                    _encryptionManager.Decrypt(encryptedPersistedAndroidUsersState);

                var persistedAndroidUsersState =
                    PersistedAndroidUsersState.Parser.ParseFrom(decryptedBytes);

                _log.Info($"Android users read from the DB.");

                // The upgrade changes the parsed message in place; Load does not write it back, so
                // the converted form is only persisted when a caller later saves this state.
                UpgradePersistedAndroidUsersState(persistedAndroidUsersState);

                return persistedAndroidUsersState;
            }
            catch (Exception e)
            {
                _log.Warn($"Error reading Android users from the DB: {e}");
                return new PersistedAndroidUsersState();
            }
        }

        /// <summary>
        /// Moves users saved before tokens were proto messages onto the AndroidUserToken field.
        /// </summary>
        private static void UpgradePersistedAndroidUsersState(PersistedAndroidUsersState state)
        {
            foreach (var androidUser in state.AndroidUsers.Values)
            {
                // Users that already have a token message are skipped; the property pattern also
                // matches a null entry, so a null user is skipped too.
                if (androidUser is not { AndroidUserToken: null } )
                {
                    continue;
                }

                var deprecatedRawTokenString = androidUser.DeprecatedRawTokenString;
                // When the token is null, it means the user was stored before the token
                // was stored as a proto message.
                if (deprecatedRawTokenString is not null)
                {
                    // Example: a user with no token message and a raw string "abc" ends with
                    // AndroidUserToken built from "abc" and the raw string set to empty.
                    androidUser.AndroidUserToken = new AndroidUserToken(
                        deprecatedRawTokenString);
                    // We can safely discard the legacy token string, because
                    // `androidUser.AndroidUserToken` is already set as a message.
                    androidUser.DeprecatedRawTokenString = "";
                }
            }
        }

        /// <summary>
        /// Encryption and store errors are not caught here, unlike Load, so they reach the caller;
        /// Load only reads this back if both use the same key.
        /// </summary>
        public async Task SaveAsync(PersistedAndroidUsersState persistedAndroidUsersState)
        {
            byte[] encryptedPersistedAndroidUsersState =
                _encryptionManager.Encrypt(persistedAndroidUsersState.ToByteArray());

            var rowData = new PersistedAndroidUsersStateRowData
            {
                EncryptedPersistedAndroidUsersState = encryptedPersistedAndroidUsersState,
            };

            await _dataStore.SavePersistedAndroidUsersStateAsync(rowData);
        }

        /// <summary>
        /// Reads the older emulator state record. An empty DeviceId becomes 0; any other value must
        /// be a decimal ulong, e.g. "42" gives 42, and ulong.Parse throws, uncaught here, on
        /// anything else.
        /// </summary>
        public (ulong deviceId, string consistencyToken) LoadLegacySystemUserDeviceInfo()
        {
            var emulatorState = _dataStore.LoadEmulatorState();
            
            return (emulatorState.DeviceId == "" ? 0 : ulong.Parse(emulatorState.DeviceId), 
                emulatorState.BattlestarConsistencyToken);
        }

        public Google.Hpe.Service.V1.ResetPurchaseAuthSettingsRequest 
            LoadLegacyResetPurchaseAuthSettingsRequest()
        {
            try
            {
                // Returns null if no PersistentRequestState is stored or its request field is
                // unset.
                return _dataStore.Load<PersistentRequestState>()
                    ?.ResetPurchaseAuthSettingsRequest;
            }
            catch (Exception e)
            {
                // A load failure is logged and swallowed, and the method falls through to return
                // null.
                _log.Error(
                    $"Failed to load ResetPurchaseAuthSettingsRequest from legacy storage:",
                    $"{e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Has two creation paths: Create(recorderLogger) builds and initializes a file-keyed
        /// encryption manager, and Create(encryptionManager) takes one that is already prepared.
        /// </summary>
        public class Factory : IAndroidUsersStorageFactory
        {
            /// <summary>
            /// Names the key file under the local app data dir; rows saved under one key cannot be
            /// decrypted with another, and Load would then return an empty state.
            /// </summary>
            private const string EncryptionKeyFileName = "android_users_encryption_key";
            private readonly string _localAppDataDir;
            private readonly IDataStore _dataStore;

            public Factory(IDataStore dataStore, IBattlestarEnvironment battlestarEnvironment)
                : this(dataStore)
            {
                // Only this constructor sets _localAppDataDir, which Create(recorderLogger) uses;
                // the chained constructor has already set _dataStore.
                _localAppDataDir = battlestarEnvironment.LocalAppDataDir;
            }

            public IAndroidUsersStorage Create(IRecorderLogger recorderLogger)
            {
                IByteEncryptionManager encryptionManager =
                    new EncryptionManagerWrapper(
                        _localAppDataDir, EncryptionKeyFileName,
                        ReadErrorDescriptor.ErrorReadingAndroidUserstate, recorderLogger);

                // Initialize runs before the manager reaches the storage, so Load and SaveAsync
                // get a ready manager.
                encryptionManager.Initialize();

                return Create(encryptionManager);
            }

            public Factory(IDataStore dataStore)
            {
                _dataStore = dataStore;
            }

            public AndroidUsersStorage Create(IByteEncryptionManager encryptionManager)
            {
                return new AndroidUsersStorage(_dataStore, encryptionManager);
            }
        }
    }
}
