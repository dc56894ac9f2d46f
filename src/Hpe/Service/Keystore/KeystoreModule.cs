using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Encryption;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Hosts the one <see cref="KeystoreModuleController"/> while the program is runnable and its flags are in
    /// force; the controller keeps its key files with the DPAPI-protected <see cref="IEncryptionKeyManager"/>, and
    /// its debug interface is the same controller.
    /// </summary>
    public sealed class KeystoreModule : Module<Runnable>, IKeystoreModule
    {
        public KeystoreModule(
            IPhenotypeModule phenotypeModule,
            IEncryptionKeyManager encryptionKeyManager,
            KeystoreModuleController.Factory controllerFactory)
        {
            Require.NotNull(phenotypeModule);
            Require.NotNull(encryptionKeyManager);
            Require.NotNull(controllerFactory);

            // The controller lives within the flags controller's scope: it backs keys up on the server only
            // while the flags allow it, and its key cache and state persistence end with that scope.
            Controller = WhenActive(phenotypeModule.FlagsController)
                .Hosting(flags => controllerFactory.Create(encryptionKeyManager, flags))
                .BlockingProvide<IKeystoreModuleController>(c => c);
            DebugController = WhenActive(Controller)
                .BlockingProvide(c => (IKeystoreModuleDebugInterface)c);
        }

        /// <inheritdoc />
        public Scoped<IKeystoreModuleController> Controller { get; }

        /// <inheritdoc />
        public Scoped<IKeystoreModuleDebugInterface> DebugController { get; }
    }
}
