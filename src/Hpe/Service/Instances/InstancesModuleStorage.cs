/*
 * Persists the instances module state as one encrypted protobuf blob in the data store. SaveAsync
 * serializes the state to bytes, encrypts them and writes a single row. Load reads that row back,
 * decrypts it, parses it, and then upgrades older token data in place before returning it. Factory
 * builds the storage with an encryption manager, either the one injected or one keyed from a file
 * under the local app data directory, and initializes that manager before use.
 */
using System;
using System.Threading.Tasks;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Protobuf;

namespace Google.Hpe.Service.Instances;

/// <inheritdoc />
public class InstancesModuleStorage : IInstancesModuleStorage
{
   [AutoFactory]
   public InstancesModuleStorage([Injected] IDataStore dataStore, IByteEncryptionManager encryptionManager)
   {
      _dataStore = Require.NotNull(dataStore);
      _encryptionManager = Require.NotNull(encryptionManager);
   }

   /// <inheritdoc />
   public PersistedInstancesModuleState Load()
   {
      try
      {
         PersistedInstancesModuleStateRowData rowData = _dataStore.LoadPersistedInstancesModuleStateRowData();
         byte[] encryptedProtoBytes = rowData.EncryptedPersistedInstancesModuleState;
         // An empty blob means no state has been saved yet, so a fresh default state is returned
         // rather than passing the blob to decryption.
         if (encryptedProtoBytes.Length == 0)
         {
            _log.Info($"No InstancesModule state found in the DB.");
            return new PersistedInstancesModuleState();
         }

         byte[] unencryptedData = _encryptionManager.Decrypt(encryptedProtoBytes);
         var state = PersistedInstancesModuleState.Parser.ParseFrom(unencryptedData);

         _log.Info($"InstancesModule state read from the DB.");

         // We are deprecating the use of the raw string representing the user token. We will want to transition
         // to a token proto. This code upgrades the persisted data by looking for states with an Android User Token
         // set to its default value. If found we construct a AndroidUserToken using the string unique id which exists
         // in the state. Then we clear the deprecated string.
         UpgradePersistedInstancesModuleState(state);

         return state;
      }
      catch (Exception e)
      {
         // Any failure to load, decrypt or parse is logged and replaced by an empty state. A
         // corrupt or undecryptable row therefore makes the module start fresh instead of
         // throwing.
         _log.Warn($"Error reading InstancesModule state from the DB: {e}");
         return new PersistedInstancesModuleState();
      }
   }

   /// <summary>
   /// An instance changes only when its token is unset and it holds a non-empty raw string.
   /// Instances that already hold a token, or that have an empty string, are left alone. The
   /// upgrade lives only in memory until the next save writes it back.
   /// </summary>
   static void UpgradePersistedInstancesModuleState(PersistedInstancesModuleState state)
   {
      if (state.State == null)
      {
         return;
      }

      foreach (var instance in state.State.Instances.Values)
      {
         InstanceAssociations? association = instance.Associations;
         if (association?.AndroidUserToken == null)
         {
            string? rawTokenString = association?.DeprecatedRawTokenString;
            if (!string.IsNullOrEmpty(rawTokenString))
            {
               instance.Associations.AndroidUserToken = new AndroidUserToken(rawTokenString);
               instance.Associations.DeprecatedRawTokenString = "";
            }
         }
      }
   }

   /// <inheritdoc />
   public async Task SaveAsync(PersistedInstancesModuleState persistedInstancesModuleState)
   {
      // This runs in the reverse order of Load: serialize first, then encrypt. The whole state is
      // rewritten on each save.
      byte[] encryptedData = _encryptionManager.Encrypt(persistedInstancesModuleState.ToByteArray());
      var state = new PersistedInstancesModuleStateRowData
      {
         EncryptedPersistedInstancesModuleState = encryptedData
      };

      await _dataStore.SavePersistedInstancesModuleStateAsync(state);
   }

   public class Factory : IInstancesModuleStorage.IFactory
   {
      public Factory(IDataStore dataStore, IBattlestarEnvironment? battlestarEnvironment,
         IByteEncryptionManager? encryptionManager = null) : this(dataStore)
      {
         _localAppDataDir = battlestarEnvironment!.LocalAppDataDir;
         _encryptionManager = encryptionManager;
      }

      public IInstancesModuleStorage Create(IRecorderLogger recorderLogger)
      {
         // Initialize runs on whichever manager is chosen, including an injected one, before it
         // reaches the storage, because the storage itself never initializes it.
         IByteEncryptionManager encryptionManager = _encryptionManager ?? new EncryptionManagerWrapper(_localAppDataDir!,
            EncryptionKeyFileName,
            EncryptionManager.ReadErrorDescriptor.TREAT_UNDECRYPTABLE_FILE_AS_FATAL, recorderLogger);
         encryptionManager.Initialize();

         return Create(encryptionManager);
      }

      public Factory(IDataStore dataStore)
      {
         _dataStore = dataStore;
      }

      public InstancesModuleStorage Create(IByteEncryptionManager encryptionManager)
      {
         return new InstancesModuleStorage(_dataStore, encryptionManager);
      }

      private const string EncryptionKeyFileName = "instances_encryption_key";
      private readonly string? _localAppDataDir;
      private readonly IByteEncryptionManager? _encryptionManager;
      private readonly IDataStore _dataStore;
   }

   private readonly IDataStore _dataStore;
   private readonly IByteEncryptionManager _encryptionManager;

   static readonly Logger _log = Logger.ForEnclosingType();
}
