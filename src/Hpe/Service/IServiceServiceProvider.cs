using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Util;
using Jab;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Registrations of the program-wide services that stand at the top of the service's folder.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ICultureProvider), typeof(CultureProvider))]
    [Singleton(typeof(UI.IBugFilingService), typeof(UI.BugFilingService))]
    [Singleton(typeof(IBssConfigurationProvider), Factory = nameof(CreateBssConfigurationProvider))]
    [Singleton(typeof(IHeartbeatMonitorModule), typeof(HeartbeatMonitorModule))]
    [Import(typeof(EagerServiceRegistrations))]
    public interface IServiceServiceProvider
    {
        [ServiceProviderModule]
        [Transient(typeof(IEagerService<Runnable>), Factory = nameof(HeartbeatMonitorModuleAsEagerService))]
        public static class EagerServiceRegistrations
        {
            /// <summary>
            /// Exposes the singleton heartbeat monitor module as an eager service, so that it starts with the
            /// Runnable stage without being requested.
            /// </summary>
            public static IEagerService<Runnable> HeartbeatMonitorModuleAsEagerService(
                IHeartbeatMonitorModule heartbeatMonitorModule) =>
                (IEagerService<Runnable>)heartbeatMonitorModule;
        }

        /// <summary>
        /// The developer edition's configuration in the developer emulator's build, the consumer edition's otherwise.
        /// </summary>
        public static IBssConfigurationProvider CreateBssConfigurationProvider(
            IBattlestarEnvironment battlestarEnvironment) =>
            BuildTimeConstants.IsDevEmulator
                ? new BssDevConfigurationProvider(battlestarEnvironment)
                : new BssProdConfigurationProvider(battlestarEnvironment);
    }
}
