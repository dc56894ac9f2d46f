using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Registrations of the app sessions' services, and of the gameplay crash module, which starts with the
    /// <see cref="EmulatorCompatible"/> stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAppSessionMonitorUtils), typeof(AppSessionMonitorUtils))]
    [Singleton(typeof(IAppSessionModule), typeof(AppSessionModule))]
    [Singleton(typeof(IAppSessionScope.IFactory), typeof(AppSessionScope.Factory))]
    [Singleton(typeof(EmulatorSurface.IEmulatorGuestDisplayManager), typeof(EmulatorSurface.EmulatorGuestDisplayManager))]
    [Singleton(typeof(GameControlsUploader))]
    [Singleton(typeof(GameplayCrashModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>), typeof(SelfStartingEagerService<EmulatorCompatible, GameplayCrashModule>))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IAppSessionModule>))]
    [Import(typeof(DevEdition))]
    public interface IAppSessionServiceProvider
    {
        /// <summary>
        /// The developer edition's app monitor, which starts with the <see cref="Visible"/> stage: left out of the
        /// consumer edition's container.
        /// </summary>
        [ServiceProviderModule]
        [Singleton(typeof(IDevAppMonitorModule), typeof(DevAppMonitorModule))]
        [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IDevAppMonitorModule>))]
        public static class DevEdition
        {
        }
    }
}
