using Google.Play.Games.Service.AppLauncher.API;
using Jab;

namespace Google.Hpe.Service.AppLauncher
{
    /// <summary>
    /// Registration of the app launcher module, which launches games (Android ones through the client).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAppLauncherModule), typeof(AppLauncherModule))]
    public interface IAppLauncherServiceProvider
    {
    }
}
