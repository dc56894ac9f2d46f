using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using static Google.Hpe.Service.Keystore.PersistentKeystoreModuleState.Types;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Device encryption key debug controller that allows manual modification of key data for testing purposes.
    /// </summary>
    public interface IKeystoreModuleDebugInterface
    {
        /// <summary>
        /// Returns the backup status for a specific key type.
        /// </summary>
        BackupStatus GetBackupStatus(EncryptionKeyType keyType);

        /// <summary>
        /// Deletes the local key file for the specified key type. Useful for testing DIAB (Delete & Recreate) scenarios.
        /// This method does NOT delete anything from the local key database.
        /// </summary>
        Task DeleteLocalKeyFileAsync(EncryptionKeyType keyType);

        /// <summary>
        /// Updates the backup status for a specific key type. This should only be used for testing scenarios to
        /// artificially induce different backup statuses.
        /// </summary>
        void UpdateBackupStatus(EncryptionKeyType keyType, bool isBackedUpLocal, bool isBackedUpRemote);

        /// <summary>
        /// Creates a new encryption key of the specified type and saves it into the local and remote DB.
        /// </summary>
        Task<bool> CreateNewKeyAndUpdateStateAsync(EncryptionKeyType keyType);
    }
}
