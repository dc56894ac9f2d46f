using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.SystemSettings
{
    /// <summary>
    /// Registration of the system settings module (language, region, hardware and disk space), which starts with the
    /// <see cref="Runnable"/> stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISystemSettingsModule), typeof(SystemSettingsModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, ISystemSettingsModule>))]
    public interface ISystemSettingsServiceProvider
    {
    }
}
