/*
 * Supplies encryption keys by type, keeping one cached key per type and serializing all get and
 * delete work for a type behind that type's own single-slot semaphore. On a cache miss,
 * CreateOrLoadKeyAsync consults the persisted backup flags: if a local copy is recorded it loads
 * the file and falls back to the server, and otherwise it generates and saves a new key. Newly
 * created keys, and local keys not yet marked remote, are sent to the server in the background
 * with retries. Local and remote flags per key type live in a mutable observable proto state and
 * change only through UpdateAndSaveKeystoreState. DeleteKeyAsync drops the cached key, removes
 * whichever copies the flags record, then clears both flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Play.Games.DataStore;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Encryption;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;
using Grpc.Core;
using Google.Protobuf;

namespace Google.Hpe.Service.Keystore
{
    public partial class KeystoreModuleController : ScopeHosted, IKeystoreModuleControllerTestInterface,
        IKeystoreModuleController,
        IKeystoreModuleDebugInterface
    {
        /// <summary>
        /// Only the recorder module's global logger is kept, not the module itself.
        /// InitializeKeystoreState is called after every field has been assigned.
        /// </summary>
        [AutoFactory]
        public KeystoreModuleController(
            [Injected] IDataStore dataStore,
            [Injected] IGatewayClientModule gatewayClientModule,
            [Injected] IAccountsModule accountsModule,
            [Injected] IRecorderModule recorderModule,
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            [Injected] IDelayerLite delayerLite,
            [Injected] IStatePersister statePersister,
            IEncryptionKeyManager encryptionKeyManager,
            IPhenotypeFlagsController flagsController)
        {
            _dataStore = Require.NotNull(dataStore);
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _accountsModule = Require.NotNull(accountsModule);
            _recorderLogger = Require.NotNull(recorderModule.GlobalRecorderLogger);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _statePersister = Require.NotNull(statePersister);
            _encryptionKeyManager = Require.NotNull(encryptionKeyManager);
            _delayerLite = Require.NotNull(delayerLite);
            _flagsController = Require.NotNull(flagsController);
            InitializeKeystoreState();
        }

        /// <summary>
        /// Immutable pairing of a key file path, relative to LocalAppDataDir, with the descriptor
        /// that create and load failures report as the numeric value of their recorder events.
        /// </summary>
        public readonly struct KeyInfo
        {
            public KeyInfo(string keyPath, EncryptionManager.ReadErrorDescriptor errorDescriptor)
            {
                KeyPath = keyPath;
                ErrorDescriptor = errorDescriptor;
            }

            public string KeyPath { get; }
            public EncryptionManager.ReadErrorDescriptor ErrorDescriptor { get; }
        }

        /// <summary>
        /// Exposes the live key cache to tests as a read-only view.
        /// </summary>
        IReadOnlyDictionary<EncryptionKeyType, EncryptionKey> IKeystoreModuleControllerTestInterface.EncryptionKeys =>
            _encryptionKeys;

        /// <summary>
        /// Returns the cached key or builds it once per type. The cache check sits inside the
        /// semaphore, so when two callers race for the same type, the second waits, then finds the
        /// first caller's key and does no second load or create. Only KeyNotAvailableException and
        /// cancellation are logged here; both, and any other exception, reach the caller.
        /// </summary>
        public async Task<EncryptionKey> GetKeyAsync(EncryptionKeyType keyType, CancellationToken ct)
        {
            var keyTypeSemaphore = GetKeyTypeSemaphore(keyType);
            // The semaphore is released only if WaitAsync completed. Releasing after a cancelled
            // wait would push a SemaphoreSlim(1, 1) past its maximum and throw.
            var acquired = false;
            try
            {
                // The wait and the load are cancelled by either the caller's token or host
                // invalidation; the linked source is disposed when the method exits.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, HostInvalidationToken);
                await keyTypeSemaphore.WaitAsync(linkedCts.Token).ConfigureAwait(false);
                acquired = true;

                if (_encryptionKeys.TryGetValue(keyType, out var key)) return key;

                var keyBytes = await CreateOrLoadKeyAsync(keyType, linkedCts.Token).ConfigureAwait(false);
                var encryptionKey = new EncryptionKey { KeyBytes = keyBytes };
                _encryptionKeys[keyType] = encryptionKey;
                return encryptionKey;
            }
            catch (KeyNotAvailableException ex)
            {
                _log.Error($"KeyNotAvailableException while getting {keyType} key: {ex.Message}");
                throw;
            }
            catch (OperationCanceledException)
            {
                _log.Error($"Get key operation for {keyType} key cancelled.");
                throw;
            }
            finally
            {
                if (acquired) keyTypeSemaphore.Release();
            }
        }

        /// <summary>
        /// Uses the same per-type semaphore as GetKeyAsync, so a delete never runs in the middle of
        /// a load or create for that type. Only host invalidation can cancel it, and cancellation
        /// is logged as a warning rather than rethrown.
        /// </summary>
        public async Task DeleteKeyAsync(EncryptionKeyType encryptionKeyType,
            IAccessTokenProvider? accessTokenProvider = null)
        {
            var keyTypeSemaphore = GetKeyTypeSemaphore(encryptionKeyType);
            var acquired = false;
            try
            {
                await keyTypeSemaphore.WaitAsync(HostInvalidationToken).ConfigureAwait(false);
                acquired = true;

                // The cached key is dropped first, so the next GetKeyAsync has to go through
                // CreateOrLoadKeyAsync.
                _encryptionKeys.TryRemove(encryptionKeyType, out _);

                // With no stored state for the type, both flags read false, nothing is deleted and
                // the state is left untouched.
                var keyBackupStatus = GetOrInitializeBackupState(encryptionKeyType);

                var needsStateUpdate = false;

                if (keyBackupStatus.IsBackedUpLocal)
                {
                    needsStateUpdate = true;
                    await DeleteLocalKeyAsync(encryptionKeyType);
                }

                // A caller-supplied provider is used as is; otherwise one is resolved, which
                // yields null on any failure, and the server deletion is then skipped.
                accessTokenProvider ??= await GetAccessTokenProviderAsync();
                if (keyBackupStatus.IsBackedUpRemote && accessTokenProvider != null)
                {
                    needsStateUpdate = true;
                    await DeleteServerKeyAsync(encryptionKeyType, accessTokenProvider);
                }

                // Both flags are cleared whenever a deletion was attempted, even if it only logged
                // a failure, since neither helper reports an outcome to this method.
                if (needsStateUpdate)
                {
                    UpdateAndSaveKeystoreState(encryptionKeyType, status =>
                    {
                        status.IsBackedUpLocal = false;
                        status.IsBackedUpRemote = false;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"Delete key operation for {encryptionKeyType} key canceled.");
            }
            finally
            {
                if (acquired) keyTypeSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns without touching the disk when the type has no KeyInfo. The manager's boolean
        /// result is only logged, and the default token means this step cannot be cancelled.
        /// </summary>
        private async Task DeleteLocalKeyAsync(EncryptionKeyType keyType)
        {
            if (!KeyInfoByType.TryGetValue(keyType, out var keyInfo))
            {
                _log.Warn($"Skipping local deletion for {keyType} as no KeyInfo was found.");
                return;
            }

            if (await _encryptionKeyManager.DeleteEncryptionKeyAsync(
                    Path.Combine(_battlestarEnvironment.LocalAppDataDir, keyInfo.KeyPath), default))
            {
                _log.Info($"Local copy of encryption {keyType} key deleted.");
            }
            else
            {
                _log.Warn($"Failed to delete local copy of {keyType} key.");
            }
        }

        /// <summary>
        /// Never throws. Every outcome is logged, and all outcomes except cancellation also record
        /// an event with the key type as the descriptor. This differs from the local file helpers,
        /// which use KeyInfo.ErrorDescriptor.
        /// </summary>
        private async Task DeleteServerKeyAsync(EncryptionKeyType keyType, IAccessTokenProvider accessTokenProvider)
        {
            var request = new DeleteEncryptionKeyRequest { KeyType = keyType };
            try
            {
                var success = await _gatewayClientModule.DeleteEncryptionKeyOrThrowAsync(request,
                    accessTokenProvider, HostInvalidationToken);

                _recorderLogger.LogInstantEventWithDescriptor(
                    success
                        ? BattlestarEventCode.DeleteDecryptionKeyFromServerSuccess
                        : BattlestarEventCode.DeleteDecryptionKeyFromServerFailure, (int)keyType);

                if (success)
                    _log.Info($"{keyType} key deleted from server.");
                else
                    _log.Warn($"Failed to delete {keyType} key from server.");
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Delete server key operation for {keyType} was canceled.");
            }
            catch (PcIdUnavailableException)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.ServerKeyDeletionPcIdUnavailable, (int)keyType);
                _log.Error($"PcId unavailable while deleting {keyType} key.");
            }
            catch (Exception e)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.DeleteDecryptionKeyFromServerFailure, (int)keyType);
                _log.Error($"Exception while deleting {keyType} key: {e}");
            }
        }

        /// <summary>
        /// Lets tests wait until every queued state mutation has been processed before they check
        /// flags.
        /// </summary>
        Task IKeystoreModuleControllerTestInterface.ProcessAllStateChangesAsync()
        {
            return _keystoreStateObservable.ForTests.WaitUntilIdleAsync();
        }

        /// <summary>
        /// GetOrAdd may run the factory more than once under a race, but all callers get the single
        /// stored instance. Its capacity of 1 makes the semaphore a per-type mutex.
        /// </summary>
        private SemaphoreSlim GetKeyTypeSemaphore(EncryptionKeyType keyType)
        {
            return _keyTypeSemaphores.GetOrAdd(keyType, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Must run while the type's semaphore is held. Either returns non-empty key bytes or
        /// throws KeyNotAvailableException.
        /// </summary>
        private async Task<byte[]> CreateOrLoadKeyAsync(EncryptionKeyType keyType,
            CancellationToken cancellationToken)
        {
            var keyBackupStatus = GetOrInitializeBackupState(keyType);
            KeyInfoByType.TryGetValue(keyType, out var keyInfo);
            byte[]? bytes = null;
            var localKeyCorrupted = false;
            // Only the local flag chooses between loading and creating. A type flagged remote but
            // not local goes to the creation path below and gets a new key.
            if (keyBackupStatus.IsBackedUpLocal)
            {
                _log.Info($"Get {keyType} key from local backup.");
                try
                {
                    // A false result means a plain load failure or a cancellation. Decryption and
                    // unexpected errors arrive as LoadKeyFileReadException instead.
                    var (success, keyBytes) = await LoadLocalKeyAsync(keyInfo, cancellationToken);
                    if (success)
                    {
                        // The backup is queued without being awaited, so the key is returned at
                        // once. Until the remote flag is set, every later cache miss that loads
                        // locally queues another attempt.
                        if (!keyBackupStatus.IsBackedUpRemote)
                            BackgroundOperations.Add(
                                BackupKeyOnServerAndSaveStateAsync(keyType, keyBytes!, cancellationToken));
                        return keyBytes!;
                    }
                }
                catch (LoadKeyFileReadException ex)
                {
                    _log.Warn($"Cannot read encryption key for {keyType} key: {ex.Message}");
                    // Only a thrown read error marks the file for rewriting. A load that just
                    // returns false leaves the file as it is.
                    localKeyCorrupted = true;
                }

                // FetchKeyFromServerAsync throws on every failure, so bytes is null here only when
                // no remote copy is recorded.
                if (keyBackupStatus.IsBackedUpRemote)
                {
                    _log.Info($"Failed to load {keyType} key from local backup. Get it from server.");
                    bytes = await FetchKeyFromServerAsync(keyType, cancellationToken);
                }

                if (bytes == null || bytes.Length == 0)
                    throw new KeyNotAvailableException($"Failed to load key for {keyType}.");

                // For example, with both flags true and a file that fails to decrypt, the key
                // comes from the server, is returned, and is written back over the local file in
                // the background.
                if (localKeyCorrupted)
                    BackgroundOperations.Add(RewriteEncryptionKeyAsync(bytes, keyInfo, cancellationToken));

                return bytes;
            }

            // Reached when no local copy is recorded, whatever the remote flag says.
            _log.Info($"Create {keyType} key and back it up locally and on server.");
            var (createSuccess, addedKey) = await CreateLocalKeyAsync(keyInfo, cancellationToken);
            if (!createSuccess)
                throw new KeyNotAvailableException($"Failed to create key for {keyType}.");
            bytes = addedKey;
            // The local flag is saved before the remote backup starts, so a failed upload still
            // leaves the type marked as backed up locally.
            RecordLocalBackupSuccess(keyType, keyInfo);
            BackgroundOperations.Add(BackupKeyOnServerAndSaveStateAsync(keyType, bytes!, cancellationToken));
            return bytes!;
        }

        /// <summary>
        /// Generates a key and stores it at the key path. Never throws: cancellation and every
        /// error become (false, null), and crypto or out-of-memory errors also record their
        /// HResult.
        /// </summary>
        private async Task<(bool success, byte[]? keyBytes)> CreateLocalKeyAsync(KeyInfo keyInfo,
            CancellationToken cancellationToken)
        {
            try
            {
                var keyBytes =
                    await _encryptionKeyManager.GenerateNewEncryptionKeyAsync(GetKeyPath(keyInfo), cancellationToken);
                return (true, keyBytes);
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Create key for {keyInfo.ErrorDescriptor} canceled.");
            }
            catch (Exception ex) when (ex is CryptographicException or OutOfMemoryException)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.EncryptionErrorCrypto, (int)keyInfo.ErrorDescriptor,
                    CreateRecordDetails(ex.HResult));
                // StackTrace(1) skips this frame, so the log shows the calling stack alongside the
                // exception.
                _log.Error($"{ex}{Environment.NewLine}{new System.Diagnostics.StackTrace(1)}");
            }
            catch (Exception ex)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.EncryptionErrorUnexpected, (int)keyInfo.ErrorDescriptor);
                _log.Error($"{ex}{Environment.NewLine}{new System.Diagnostics.StackTrace(1)}");
            }

            return (false, null);
        }

        /// <summary>
        /// Sets only the local flag and keeps the remote flag's current value, then records the
        /// local backup success event.
        /// </summary>
        private void RecordLocalBackupSuccess(EncryptionKeyType keyType, KeyInfo keyInfo)
        {
            UpdateAndSaveKeystoreState(keyType, status => { status.IsBackedUpLocal = true; });
            _recorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.DpapiMetricIdEncryptionKeyLocalBackupSuccess, (int)keyInfo.ErrorDescriptor);
        }

        /// <summary>
        /// Runs as a background operation that overwrites the local file with bytes obtained
        /// elsewhere. Failures are only logged and the flags are not changed.
        /// </summary>
        private async Task RewriteEncryptionKeyAsync(byte[] bytes, KeyInfo keyInfo,
            CancellationToken cancellationToken)
        {
            try
            {
                await _encryptionKeyManager.SaveEncryptionKeyAsync(GetKeyPath(keyInfo), bytes, cancellationToken);
                _log.Info("Successfully rewrote local key.");
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to rewrite local key {e}");
            }
        }

        private string GetKeyPath(KeyInfo keyInfo)
        {
            return Path.Combine(_battlestarEnvironment.LocalAppDataDir, keyInfo.KeyPath);
        }

        /// <summary>
        /// Creates a both-false entry for the type if none exists, then applies updateAction to it.
        /// This is the only path that changes the persisted flags, and the mutation callback
        /// returns true on every call.
        /// </summary>
        private void UpdateAndSaveKeystoreState(EncryptionKeyType keyType,
            Action<PersistentKeystoreModuleState.Types.BackupStatus> updateAction)
        {
            _keystoreStateObservable.Mutate(state =>
            {
                if (!state.KeysBackupState.TryGetValue((int)keyType, out var backupStatus))
                {
                    backupStatus = new PersistentKeystoreModuleState.Types.BackupStatus
                    {
                        IsBackedUpLocal = false,
                        IsBackedUpRemote = false,
                    };
                    state.KeysBackupState.Add((int)keyType, backupStatus);
                }

                updateAction(backupStatus);
                return true;
            });
        }

        /// <summary>
        /// When the feature flag is off, the remote flag stays false, so each later local load
        /// comes back here and skips again.
        /// </summary>
        private async Task BackupKeyOnServerAndSaveStateAsync(EncryptionKeyType keyType, byte[] keyBytes,
            CancellationToken cancellationToken)
        {
            if (!_flagsController.Flags.SecureEnvFeature.EnableSecureEnvKeyRemoteBackup)
            {
                _log.Info("Remote backup is disabled; skipping.");
                return;
            }

            if (await BackupKeyOnServerWithRetriesAsync(keyType, keyBytes, cancellationToken))
            {
                UpdateAndSaveKeystoreState(keyType, status => { status.IsBackedUpRemote = true; });
            }
        }

        /// <summary>
        /// Returns the stored status, or a new both-false status if the state is unavailable or has
        /// no entry for the type. Despite its name, it never adds that new status to the state.
        /// </summary>
        private PersistentKeystoreModuleState.Types.BackupStatus GetOrInitializeBackupState(EncryptionKeyType keyType)
        {
            if (_keystoreStateObservable.TryGetCurrentState(out var state) &&
                state.KeysBackupState.TryGetValue((int)keyType, out var backupStatus))
            {
                return backupStatus;
            }

            _log.Info($"Backup state for {keyType} key not found. Initializing...");
            return new PersistentKeystoreModuleState.Types.BackupStatus
            {
                IsBackedUpLocal = false,
                IsBackedUpRemote = false,
            };
        }

        /// <summary>
        /// Three outcomes: (true, bytes) on success, (false, null) on a failed load or on
        /// cancellation, and LoadKeyFileReadException for crypto, out-of-memory or any other error,
        /// each with a recorder event logged first.
        /// </summary>
        private async Task<(bool success, byte[]? keyBytes)> LoadLocalKeyAsync(KeyInfo keyInfo,
            CancellationToken cancellationToken)
        {
            try
            {
                var (loadSuccess, data) =
                    await _encryptionKeyManager.LoadEncryptionKeyAsync(GetKeyPath(keyInfo), cancellationToken);
                if (loadSuccess) return (true, data);
                _log.Warn("Failed to load local key.");
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Load key for {keyInfo.ErrorDescriptor} canceled.");
            }
            catch (Exception ex) when (ex is CryptographicException or OutOfMemoryException)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.DecryptionErrorCrypto, (int)keyInfo.ErrorDescriptor,
                    CreateRecordDetails(ex.HResult));
                _log.Error($"{ex}{Environment.NewLine}{new System.Diagnostics.StackTrace(1)}");
                throw new LoadKeyFileReadException("Fail to decrypt key with DPAPI", ex);
            }
            catch (Exception ex)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.DecryptionErrorUnexpected, (int)keyInfo.ErrorDescriptor);
                _log.Error($"{ex}{Environment.NewLine}{new System.Diagnostics.StackTrace(1)}");
                throw new LoadKeyFileReadException("Fail to load key due to non DPAPI error", ex);
            }

            return (false, null);
        }

        /// <summary>
        /// Resolves the foreground account's authenticated controller and returns it as the token
        /// provider. Any exception along the way is logged and turned into null.
        /// </summary>
        private async Task<IAccessTokenProvider?> GetAccessTokenProviderAsync()
        {
            try
            {
                return await WhenActive(await GetForegroundAuthenticatedAccountScopeAsync())
                    .BlockingReturn(authenticatedController => authenticatedController);
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to get access token: {e}");
            }

            return null;
        }

        /// <summary>
        /// Reads the foreground account email from the current accounts state, waits for that
        /// account's scope to be active, and hands back its authenticated scope.
        /// </summary>
        private async Task<Scoped<IAuthenticatedAccountController>>
            GetForegroundAuthenticatedAccountScopeAsync()
        {
            var foregroundAccountEmail = (await _accountsModule.AccountsState.GetCurrentStateAsync(HostInvalidationToken))
                .ForegroundAccountEmail;
            var accountScoped = _accountsModule.GetAccountScope(foregroundAccountEmail);

            return await WhenActive(accountScoped)
                .BlockingReturn(accountController => accountController.GetAuthenticatedScope());
        }

        /// <summary>
        /// Never throws; every outcome becomes a bool plus a recorder event. Without a token
        /// provider, no request is sent.
        /// </summary>
        private async Task<bool> BackupKeyOnServerWithRetriesAsync(EncryptionKeyType keyType, byte[] keyBytes,
            CancellationToken cancellationToken)
        {
            var accessTokenProvider = await GetAccessTokenProviderAsync();
            if (accessTokenProvider == null)
            {
                _log.Warn($"Key backup on the server failed for {keyType}: Failed to get access token.");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.ServerKeyBackupAccessTokenUnavailable, (int)keyType);
                return false;
            }

            // ByteString.CopyFrom copies the key, so later changes to keyBytes cannot alter the
            // request.
            var request = new BackupEncryptionKeyRequest
                { KeyType = keyType, EncryptionKey = ByteString.CopyFrom(keyBytes) };

            _log.Info($"Attempting to back up key {keyType} on the server with retries.");
            try
            {
                // Only StatusCode.Unavailable responses are retried, on the schedule of
                // _retryStrategy with delays from _delayerLite. Other failures go straight to the
                // handlers below.
                await GatewayRetryHelper.ExecuteWithRetryAsync(
                    async ct =>
                        await _gatewayClientModule.BackupEncryptionKeyOrThrowAsync(request,
                            accessTokenProvider, ct),
                    _retryStrategy, StatusCode.Unavailable, _delayerLite, cancellationToken);
                _log.Info($"Successfully backed up key {keyType} on the server.");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.ServerKeyBackupSuccess, (int)keyType);
                return true;
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Backup key on server for {keyType} canceled.");
                return false;
            }
            catch (PcIdUnavailableException)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.ServerKeyBackupPcIdUnavailable, (int)keyType);
                _log.Warn($"PcId unavailable while backing up {keyType} key.");
                return false;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to backup key on the server for key type {keyType}: {ex:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.ServerKeyBackupFailure, (int)keyType);
                return false;
            }
        }

        /// <summary>
        /// Returns non-empty bytes or throws KeyNotAvailableException. Cancellation, a missing
        /// token provider, a missing PcId, exceptions and an empty result all end in that
        /// exception.
        /// </summary>
        private async Task<byte[]?> FetchKeyFromServerAsync(EncryptionKeyType keyType,
            CancellationToken cancellationToken)
        {
            var accessTokenProvider = await GetAccessTokenProviderAsync();
            if (accessTokenProvider == null)
            {
                _log.Warn($"Fetch key form the server failed for {keyType}: Failed to get access token.");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetServerKeyAccessTokenUnavailable, (int)keyType);
                throw new KeyNotAvailableException($"Failed to get access token for {keyType} key.");
            }

            var request = new GetEncryptionKeyRequest { KeyType = keyType };

            byte[]? bytes = null;
            try
            {
                // The lambda writes the outer bytes variable on each attempt, so it holds the
                // result of the attempt that succeeded.
                await GatewayRetryHelper.ExecuteWithRetryAsync(async ct =>
                        bytes = await _gatewayClientModule.GetEncryptionKeyOrThrowAsync(request, accessTokenProvider,
                            ct),
                    _retryStrategy, StatusCode.Unavailable, _delayerLite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Fetch key from server for {keyType} was canceled.");
                throw new KeyNotAvailableException($"Operation to fetch key for {keyType} cancelled.");
            }
            catch (PcIdUnavailableException)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetServerKeyPcIdUnavailable, (int)keyType);
                _log.Error($"PcId unavailable while fetching {keyType} key.");
                throw new KeyNotAvailableException($"PcId unavailable while fetching {keyType} key.");
            }
            catch (Exception ex)
            {
                _log.Error($"Exception during key fetch from server for {keyType}: {ex}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetServerKeyFailure, (int)keyType);
                throw new KeyNotAvailableException($"Failed to fetch key for {keyType} from server.");
            }

            if (bytes == null || bytes.Length == 0)
            {
                _log.Error($"Key fetched from server for {keyType} was null or empty.");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetServerKeyFailure, (int)keyType);
                throw new KeyNotAvailableException($"Key from server for {keyType} was null or empty.");
            }

            _recorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.GetServerKeySuccess, (int)keyType);
            return bytes;
        }

        /// <summary>
        /// Wraps an exception's HResult so crypto failure events carry the error code.
        /// </summary>
        private RecordDetails CreateRecordDetails(int errorCode)
        {
            return new RecordDetails
            {
                DpapiErrorDetails = new DpapiErrorDetails
                {
                    ErrorCode = errorCode
                }
            };
        }

        /// <summary>
        /// Returns the same view CreateOrLoadKeyAsync acts on: both flags false when nothing is
        /// stored for the type.
        /// </summary>
        PersistentKeystoreModuleState.Types.BackupStatus IKeystoreModuleDebugInterface.GetBackupStatus(
            EncryptionKeyType keyType)
        {
            return GetOrInitializeBackupState(keyType);
        }

        /// <summary>
        /// Removes only the file. The flags and any cached key stay as they are, so the next cache
        /// miss with the local flag set fails to load and falls back to the server if the remote
        /// flag is set.
        /// </summary>
        async Task IKeystoreModuleDebugInterface.DeleteLocalKeyFileAsync(EncryptionKeyType keyType)
        {
            await DeleteLocalKeyAsync(keyType);
            _log.Info($"Deleted local key file for {keyType}");
        }

        /// <summary>
        /// Overwrites both flags directly, without touching the key file, the server or the cache.
        /// </summary>
        void IKeystoreModuleDebugInterface.UpdateBackupStatus(EncryptionKeyType keyType, bool isBackedUpLocal,
            bool isBackedUpRemote)
        {
            UpdateAndSaveKeystoreState(keyType, status =>
            {
                status.IsBackedUpLocal = isBackedUpLocal;
                status.IsBackedUpRemote = isBackedUpRemote;
            });
            _log.Info(FormattableStringFactory.Create($"Updated backup status for {keyType} -> Local={isBackedUpLocal},"), FormattableStringFactory.Create($" Remote={isBackedUpRemote}"));
        }

        /// <summary>
        /// Writes a new key file and sets the local flag. The cache and the remote flag are
        /// unchanged, so a previously cached key is still returned by GetKeyAsync.
        /// </summary>
        async Task<bool> IKeystoreModuleDebugInterface.CreateNewKeyAndUpdateStateAsync(EncryptionKeyType keyType)
        {
            if (!KeyInfoByType.TryGetValue(keyType, out var keyInfo))
            {
                _log.Warn($"Create {keyType} key failed as no KeyInfo was found.");
                return false;
            }

            await CreateLocalKeyAsync(keyInfo, CancellationToken.None);
            RecordLocalBackupSuccess(keyType, keyInfo);
            _log.Info($"New {keyType} key created.");
            return true;
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IDataStore _dataStore;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IAccountsModule _accountsModule;
        private readonly IEncryptionKeyManager _encryptionKeyManager;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IDelayerLite _delayerLite;
        private readonly IStatePersister _statePersister;
        private readonly IPhenotypeFlagsController _flagsController;
        /// <summary>
        /// Persistent backup state, whose flags are keyed by the integer value of
        /// EncryptionKeyType.
        /// </summary>
        private MutableProtoObservable<PersistentKeystoreModuleState> _keystoreStateObservable;
        /// <summary>
        /// One semaphore per key type, created on first use and kept for the controller's lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<EncryptionKeyType, SemaphoreSlim> _keyTypeSemaphores = new();
        /// <summary>
        /// Shared by server backup and server fetch.
        /// </summary>
        private readonly RetryStrategy _retryStrategy = RetryStrategy.ExponentialBackoff(3, TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Entries are added only by GetKeyAsync and removed only by DeleteKeyAsync, both under the
        /// type's semaphore.
        /// </summary>
        private readonly ConcurrentDictionary<EncryptionKeyType, EncryptionKey> _encryptionKeys =
            new();

        /// <summary>
        /// Holds a single entry. For any other type, local deletion is skipped and the debug create
        /// returns false.
        /// </summary>
        public static readonly IReadOnlyDictionary<EncryptionKeyType, KeyInfo> KeyInfoByType =
            new Dictionary<EncryptionKeyType, KeyInfo>
            {
                {
                    EncryptionKeyType.EncryptionKeySecureEnv,
                    new KeyInfo("secure_env_key", EncryptionManager.ReadErrorDescriptor.SecureEnvKeyOpenKey)
                }
            };

        /// <summary>
        /// Holds the seven injected dependencies, so that Create only needs the per-instance key
        /// manager and flags controller to build a controller.
        /// </summary>
        public class Factory
        {
            private readonly IDataStore _dataStore;
            private readonly IGatewayClientModule _gatewayClientModule;
            private readonly IAccountsModule _accountsModule;
            private readonly IRecorderModule _recorderModule;
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly IDelayerLite _delayerLite;
            private readonly IStatePersister _statePersister;

            public Factory(
                IDataStore dataStore,
                IGatewayClientModule gatewayClientModule,
                IAccountsModule accountsModule,
                IRecorderModule recorderModule,
                IBattlestarEnvironment battlestarEnvironment,
                IDelayerLite delayerLite,
                IStatePersister statePersister)
            {
                _dataStore = dataStore;
                _gatewayClientModule = gatewayClientModule;
                _accountsModule = accountsModule;
                _recorderModule = recorderModule;
                _battlestarEnvironment = battlestarEnvironment;
                _delayerLite = delayerLite;
                _statePersister = statePersister;
            }


            public KeystoreModuleController Create(IEncryptionKeyManager encryptionKeyManager,
                IPhenotypeFlagsController flagsController)
            {
                return new KeystoreModuleController(_dataStore, _gatewayClientModule, _accountsModule,
                    _recorderModule, _battlestarEnvironment, _delayerLite, _statePersister, encryptionKeyManager,
                    flagsController);
            }
        }
    }
}
