using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Module that manages the encryption keys in the system.
    /// </summary>
    public interface IKeystoreModule
    {
        /// <summary>
        /// Controller shared throughout the SP.
        /// </summary>
        Scoped<IKeystoreModuleController> Controller { get; }

        /// <summary>
        /// Debug controller shared throughout the SP.
        /// </summary>
        Scoped<IKeystoreModuleDebugInterface> DebugController { get; }
    }
}
