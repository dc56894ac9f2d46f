using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.Phenotype;
using Jab;

namespace Google.Hpe.Service.Phenotype {
    [Singleton(typeof(IPhenotypeFlagsController), Factory = nameof(FlagsControllerOf))]
    public partial class IPhenotypeModuleServiceProvider {
        /// <summary>The flags controller of the module, so both give the same flags.</summary>
        public static IPhenotypeFlagsController FlagsControllerOf(IPhenotypeModule phenotypeModule) {
            return phenotypeModule.FlagsController;
        }

        /// <summary>
        /// Starts the phenotype module with the <see cref="Runnable"/> stage, so the flags are fetched at start.
        /// </summary>
        [ServiceProviderModule]
        [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IPhenotypeModule>))]
        public static class EagerServiceRegistrations {
        }
    }
}
