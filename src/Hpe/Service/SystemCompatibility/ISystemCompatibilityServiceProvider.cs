using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Registrations of the system compatibility check.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISystemCompatibilityModule), typeof(SystemCompatibilityModule))]
    [Singleton(typeof(IHardwareCompatibilityLib), typeof(HardwareCompatibilityLib))]
    [Singleton(typeof(IHypervisorModule), typeof(HypervisorModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IHypervisorModule>))]
    public interface ISystemCompatibilityServiceProvider
    {
    }
}
