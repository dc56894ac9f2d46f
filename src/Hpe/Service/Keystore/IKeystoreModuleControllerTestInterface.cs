using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Adds on IKeystoreModuleControllerTestInterface to provide an interface for testing.
    /// </summary>
    /// <remarks>
    /// IMPORTANT: Only for testing.
    /// </remarks>
    public interface IKeystoreModuleControllerTestInterface : IKeystoreModuleController
    {
        /// <summary>
        /// The current set of encryption keys.
        /// </summary>
        IReadOnlyDictionary<EncryptionKeyType, EncryptionKey> EncryptionKeys { get; }

        /// <summary>
        /// Processes all of the keystore module state.
        /// </summary>
        Task ProcessAllStateChangesAsync();
    }
}
