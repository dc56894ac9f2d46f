using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Gives access to encryption keys by type. Deleting one key type may regenerate the others,
    /// because the keys are purged together. When a backup exists, the access token provider is
    /// needed to refresh it, so leaving it null may skip that refresh.
    /// </summary>
    public interface IKeystoreModuleController
    {
        /// <summary>
        /// Gets the encryption key.
        /// </summary>
        Task<EncryptionKey> GetKeyAsync(
            EncryptionKeyType encryptionKeyType,
            CancellationToken cancellationToken);

        /// <summary>
        /// Deletes an encryption key from encryption db.
        /// The access token provider is required to refresh previous backup if any, as currently both
        /// Battletoads key and device key are purged and regenerated together.
        /// </summary>
        Task DeleteKeyAsync(
            EncryptionKeyType encryptionKeyType,
            IAccessTokenProvider accessTokenProvider = null);
    }
}
