/*
 * Jab module that wires up the phenotype services. It imports the startup-path flags provider, the
 * factory class and the eager registrations. It registers singletons for the overrides reader, the
 * phenotype module, the properties storage factory, the onboarding module and the installer
 * experiment token manager. IPhenotypeFlagsOverrides comes from a factory method rather than a
 * constructor.
 */
using Google.Play.Games.Service.StartupPathFlags;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Utils;
using Jab;

namespace Google.Hpe.Service.Phenotype {
    [ServiceProviderModule]
    [Import(typeof(IPhenotypeModuleServiceProvider.PhenotypeModuleServiceProviderFactories))]
    [Import(typeof(IStartupPathFlagsServiceProvider))]
    [Import(typeof(IPhenotypeModuleServiceProvider.EagerServiceRegistrations))]
    [Singleton(typeof(IPhenotypeFlagsOverridesReader), typeof(PhenotypeFlagsOverridesReader))]
    [Singleton(typeof(IPhenotypeModule), typeof(PhenotypeModule))]
    [Singleton(typeof(IApplicationPropertiesStorage.IFactory), typeof(ApplicationPropertiesStorage.Factory))]
    [Singleton(typeof(OnboardingCompleteModule))]
    [Singleton(typeof(IInstallerExperimentTokenManager), typeof(InstallerExperimentTokenManager))]
    public partial class IPhenotypeModuleServiceProvider {
        [ServiceProviderModule]
        [Singleton(typeof(IPhenotypeFlagsOverrides), Factory = nameof(CreatePhenotypeFlagsOverrides))]
        public static class PhenotypeModuleServiceProviderFactories {
            private const bool AllowOverridesFromSettings = false;

            /// <summary>
            /// Always passes a null user account id together with the launch arguments' flags
            /// override path. A null launchArgs fails in Require.NotNull before the overrides
            /// object is built.
            /// </summary>
            public static IPhenotypeFlagsOverrides CreatePhenotypeFlagsOverrides(
                LaunchArgs launchArgs,
                IPhenotypeFlagsOverridesReader phenotypeFlagsOverridesReader) {
                string userAccountId = null;
                return new PhenotypeFlagsOverrides(
                    phenotypeFlagsOverridesReader,
                    userAccountId,
                    Require.NotNull(launchArgs).FlagsOverridePath);
            }
        }

    }
}
