using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.Monitoring
{
    /// <summary>
    /// Registration of the operations monitor module, which nothing asks for: it starts with the
    /// <see cref="EmulatorCompatible"/> stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(OperationsMonitorModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>),
        typeof(SelfStartingEagerService<EmulatorCompatible, OperationsMonitorModule>))]
    public interface IMonitoringServiceProvider
    {
    }
}
