using System;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;
using Google.Protobuf;
using static Google.Play.Games.Encryption.EncryptionManager;

/*
 * This class saves and loads the encrypted PersistedAccountsState object in GPG's database.
 *
 * If we don't have a proper PersistedAccountsState database value, for example if
 * it can't be decrypted or was never written, we start with a default, empty
 * PersistedAccountsState object.
 */

namespace Google.Hpe.Service.Accounts.Storage
{
    /// <summary>
    /// Loads the initial accounts state from the database through IDataStore.  
    /// </summary>
    public class AccountsStorage : IAccountsStorage
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private const string EncryptionKeyFileName = "accounts_encryption_key";

        private readonly IDataStore _dataStore;
        private readonly IByteEncryptionManager _encryptionManager;
        private readonly IRecorderLogger _recorderLogger;

        /// <param name="encryptionManager">Optional, used for unit testing</param>
        public AccountsStorage(IDataStore dataStore, IBattlestarEnvironment battlestarEnvironment, IRecorderModule recorderModule, IByteEncryptionManager encryptionManager = null)
        {
            // The encryption manager is built and initialized here, so a failure to set up the key
            // file surfaces at construction rather than on first load.
            this._dataStore = Require.NotNull(dataStore);
            this._recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            this._encryptionManager =
                encryptionManager ?? new EncryptionManagerWrapper(battlestarEnvironment.LocalAppDataDir,
                    EncryptionKeyFileName, ReadErrorDescriptor.ShowLoginDialog, _recorderLogger);
            // Initialize runs even for an injected manager, so test doubles must tolerate it.
            this._encryptionManager.Initialize();
        }

        /// <summary>
        /// Loads the authentication state retrieved from the database through IDataStore.
        /// </summary>
        /// <returns>The authentication state, or the default if the data could not be retrieved for any reason.</returns>
        public PersistedAccountsState LoadInitialState()
        {
            // Every failure, including a missing row, bad decryption or unparsable bytes, falls
            // back to an empty state instead of throwing, so startup never depends on the stored
            // value being readable.
            try
            {
                PersistedAccountsStateRowData dataRow = this._dataStore.LoadPersistedAccountsStateRowData();

                byte[] bytes = dataRow.EncryptedPersistedAccountsState;

                // An empty blob means nothing was ever saved; returning early skips decryption,
                // which would otherwise fail and be logged as a read error.
                if (bytes.Length == 0)
                {
                    _log.Info($"No accounts found in the DB.");
                    return new PersistedAccountsState();
                }

                byte[] decryptedBytes = _encryptionManager.Decrypt(bytes);
                PersistedAccountsState state = PersistedAccountsState.Parser.ParseFrom(decryptedBytes);
                _log.Info("Accounts read from DB.");

                return state;
            }
            catch (Exception ex)
            {
                _log.Warn($"Error reading accounts from DB: {ex}");

                   // Only the catch path reports to the recorder; an absent row is treated as a
                   // normal first run.
                   _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.AUTH_BRIDGE_READ_ACCOUNTS_STATE_ERROR,
                    errorType: AuthBridgeErrorType.ReadCredentialsError);

                return new PersistedAccountsState();
            }
        }

        /// <summary>
        /// Updates the accounts state at the database through IDataStore.
        /// </summary>
        public async Task SaveStateAsync(PersistedAccountsState persistedAccountsState)
        {
            // The whole state is serialized and encrypted as one blob, so each save replaces every
            // account at once rather than merging.
            byte[] encryptedData = _encryptionManager.Encrypt(persistedAccountsState.ToByteArray());
            var persistedAccountsStateRowData = new PersistedAccountsStateRowData()
            {
                EncryptedPersistedAccountsState = encryptedData,
            };

            await this._dataStore.SavePersistedAccountsStateAsync(persistedAccountsStateRowData);
        }
    }
}
