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
    [Singleton(typeof(GameControlsUploader))]
    [Singleton(typeof(GameplayCrashModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>), typeof(SelfStartingEagerService<EmulatorCompatible, GameplayCrashModule>))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IAppSessionModule>))]
    public interface IAppSessionServiceProvider
    {
    }
}
