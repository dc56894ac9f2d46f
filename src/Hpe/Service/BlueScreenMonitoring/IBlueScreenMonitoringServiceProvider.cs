using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.BlueScreenMonitoring
{
    /// <summary>
    /// Registration of the blue screen monitoring module, which starts its checks with the <see cref="Runnable"/>
    /// stage.
    /// </summary>
    [ServiceProviderModule]
    [Import(typeof(EagerServiceRegistrations))]
    [Singleton(typeof(IBlueScreenMonitoringModule), typeof(BlueScreenMonitoringModule))]
    public interface IBlueScreenMonitoringServiceProvider
    {
        [ServiceProviderModule]
        [Transient(typeof(IEagerService<Runnable>), Factory = nameof(BlueScreenMonitoringModuleAsEagerService))]
        public static class EagerServiceRegistrations
        {
            /// <summary>
            /// Exposes the singleton module as an eager service, so that its lockfile and crash dump checks run at
            /// start without a second module.
            /// </summary>
            public static IEagerService<Runnable> BlueScreenMonitoringModuleAsEagerService(
                IBlueScreenMonitoringModule blueScreenMonitoringModule) => blueScreenMonitoringModule;
        }
    }
}
