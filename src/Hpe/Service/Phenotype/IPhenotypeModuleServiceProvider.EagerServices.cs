using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.Phenotype;
using Jab;

namespace Google.Hpe.Service.Phenotype {
    public partial class IPhenotypeModuleServiceProvider {
        /// <summary>
        /// Starts the phenotype module with the <see cref="Runnable"/> stage, so the flags are fetched at start.
        /// </summary>
        [ServiceProviderModule]
        [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IPhenotypeModule>))]
        public static class EagerServiceRegistrations {
        }
    }
}
