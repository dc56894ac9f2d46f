/*
 * Jab module that registers the DroidGuard module and the comm controller as singletons. Through
 * the imported nested registrations, it re-exposes that same module as a transient
 * IEagerService<EmulatorCompatible>.
 */
namespace Google.Hpe.Service.Security.DroidGuard
{
    using Google.Hpe.Scoping.BssStages;
    using Google.Hpe.Service.Launch;
    using Jab;

    /// <summary>
    ///  Service provider module for <see cref="DroidGuardModule"/>.
    /// </summary>
    [ServiceProviderModule]
    [Import(typeof(EagerServiceRegistrations))]
    [Singleton(typeof(IDroidGuardModule), implementationType: typeof(DroidGuardModule))]
    [Singleton(typeof(IDroidGuardCommController), implementationType: typeof(DroidGuardCommController))]
    public interface IDroidGuardServiceProvider
    {
        [ServiceProviderModule]
        [Transient(typeof(IEagerService<EmulatorCompatible>), Factory = nameof(DroidGuardAsEagerService))]
        public static class EagerServiceRegistrations
        {
            /// <summary>
            /// Only upcasts. Each transient resolution returns the one singleton DroidGuard module
            /// rather than a new instance.
            /// </summary>
            public static IEagerService<EmulatorCompatible> DroidGuardAsEagerService(
                IDroidGuardModule droidGuardModule)
            {
                return droidGuardModule;
            }
        }
    }
}
