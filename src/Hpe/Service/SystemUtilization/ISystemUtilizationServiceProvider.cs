/*
 * Registers the system-utilization module, PID verifier and monitor as singletons and imports a
 * nested module that also exposes the monitor as an eager runnable service.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Util;
using Jab;

namespace Google.Hpe.Service.SystemUtilization;

[ServiceProviderModule]
[Import(typeof(EagerServiceRegistrations))]
[Singleton(typeof(ISystemUtilizationModule), typeof(SystemUtilizationModule))]
[Singleton(typeof(ProcessPidVerifier))]
[Singleton(typeof(ISystemUtilizationMonitor), typeof(SystemUtilizationMonitor))]
public interface ISystemUtilizationServiceProvider
{
    [ServiceProviderModule]
    [Transient(typeof(IEagerService<Runnable>), Factory = nameof(SystemUtilizationMonitorAsEagerService))]
    public static class EagerServiceRegistrations
    {
        /// <summary>
        /// The factory returns the singleton monitor itself, so this transient registration yields
        /// that same instance each time rather than a new one.
        /// </summary>
        public static IEagerService<Runnable> SystemUtilizationMonitorAsEagerService(
            ISystemUtilizationMonitor systemUtilizationMonitor) => systemUtilizationMonitor;
    }
}
