using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.UserSettings
{
    /// <summary>
    /// Registration of the user settings module; it starts with the <see cref="Runnable"/> stage, so the stored
    /// settings are kept and reset with the accounts whether or not anything asks for them.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IUserSettingsModule), typeof(UserSettingsModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IUserSettingsModule>))]
    public interface IUserSettingsServiceProvider
    {
    }
}
