/*
 * Stores ApplicationProperties protobuf messages in the data store as encrypted bytes and reads
 * them back. The Factory builds an encryption manager backed by a key file in the local app data
 * directory, initializes it, and passes it with the data store to a new storage instance.
 * LoadAsync decrypts and parses the stored row. It returns an empty ApplicationProperties when
 * nothing is stored or when any step fails, so callers always get a message. SaveAsync serializes,
 * encrypts and writes on a thread-pool task, and any failure appears through the returned task.
 */
using System;
using System.Threading.Tasks;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Protobuf;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Phenotype {
    public sealed class ApplicationPropertiesStorage : IApplicationPropertiesStorage {

        public sealed class Factory : IApplicationPropertiesStorage.IFactory {
            /// <summary>
            /// The key file name under the local app data directory; changing it makes the manager
            /// use a different key file.
            /// </summary>
            private const string EncryptionKeyFileName = "application_properties_encryption_key";

            private readonly string _localAppDataDir;
            private readonly IDataStore _dataStore;

            public Factory(IDataStore dataStore, IBattlestarEnvironment battlestarEnvironment) : this(dataStore) {
                this._localAppDataDir = battlestarEnvironment.LocalAppDataDir;
            }

            public IApplicationPropertiesStorage Create(IRecorderLogger recorderLogger) {
                IByteEncryptionManager encryptionManager = new EncryptionManagerWrapper(
                        this._localAppDataDir,
                        EncryptionKeyFileName,
                        EncryptionManager.ReadErrorDescriptor.LOAD_APPLICATION_PROPERTIES_ERROR,
                        recorderLogger);
                // Initialize runs before the storage receives the manager, so Encrypt and Decrypt
                // are never reached on an uninitialized manager through this path.
                encryptionManager.Initialize();
                return this.Create(encryptionManager);
            }

            /// <summary>
            /// Leaves the app data directory null. It suits callers that supply their own
            /// encryption manager to Create(IByteEncryptionManager).
            /// </summary>
            public Factory(IDataStore dataStore) {
                this._dataStore = dataStore;
            }

            public ApplicationPropertiesStorage Create(IByteEncryptionManager encryptionManager) {
                return new ApplicationPropertiesStorage(this._dataStore, encryptionManager);
            }
        }


        [AutoFactory]
        public ApplicationPropertiesStorage(
            [Injected] IDataStore dataStore,
            IByteEncryptionManager encryptionManager) {
            this._dataStore =
                Require.NotNull(dataStore);
            this._encryptionManager =
                Require.NotNull(encryptionManager);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IDataStore _dataStore;
        private readonly IByteEncryptionManager _encryptionManager;

        public async Task<ApplicationProperties> LoadAsync() {
            try {
                var persistedApplicationProperties = await this._dataStore.LoadPersistedApplicationPropertiesRowDataAsync();
                var encryptedApplicationProperties = persistedApplicationProperties.EncryptedPersistedApplicationProperties;
                // An empty encrypted field counts as nothing saved; a default message is returned
                // without calling Decrypt.
                if (encryptedApplicationProperties.Length == 0) {
                    _log.Info($"No {nameof(ApplicationProperties)} state found in the DB.");
                    return new ApplicationProperties();
                }

                var decryptedAppSettings = this._encryptionManager.Decrypt(encryptedApplicationProperties);
                var applicationProperties = ApplicationProperties.Parser.ParseFrom(decryptedAppSettings);
                _log.Info($"{nameof(ApplicationProperties)} state read from the DB.");
                return applicationProperties;
            } catch (Exception e) {
                _log.Warn($"Error reading {nameof(ApplicationProperties)} state from the DB: {e}");
                return new ApplicationProperties();
            }
        }

        public Task SaveAsync(ApplicationProperties applicationProperties) {
            return Task.Run(async () => {
                var encryptedAppSettings = this._encryptionManager.Encrypt(applicationProperties.ToByteArray());
                var persistedAppSettings = new PersistedApplicationPropertiesRowData {
                    EncryptedPersistedApplicationProperties = encryptedAppSettings,
                };
                await this._dataStore.SavePersistedApplicationPropertiesAsync(persistedAppSettings);
            });
        }
    }
}
