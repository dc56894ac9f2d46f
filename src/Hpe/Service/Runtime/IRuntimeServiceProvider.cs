/*
 * Jab module that registers the runtime module and the lifecycle timings delays factory as
 * singletons. Through the imported nested registrations, it also exposes the runtime module as an
 * IEagerService<Visible>.
 */
namespace Google.Hpe.Service.Runtime
{
    using Google.Hpe.Scoping.BssStages;
    using Google.Hpe.Service.Launch;
    using Jab;
    using static System.Reflection.BindingFlags;

    [ServiceProviderModule]
    [Import(typeof(EagerServiceRegistrations))]
    [Singleton(typeof(IRuntimeModule), implementationType: typeof(RuntimeModule))]
    [Singleton(typeof(ILifecycleTimingsDelaysFactory), implementationType: typeof(LifecycleTimingsDelays.Factory))]

    public interface IRuntimeServiceProvider
    {
        [ServiceProviderModule]
        [Transient(typeof(IEagerService<Visible>), Factory = nameof(RuntimeModuleAsEagerService))]
        public static class EagerServiceRegistrations
        {
            /// <summary>
            /// Returns the injected singleton itself, so no second runtime module is created.
            /// </summary>
            public static IEagerService<Visible> RuntimeModuleAsEagerService(
                IRuntimeModule runtimeModule)
            {
                return runtimeModule;
            }
        }
    }
}
