using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Jab;

namespace Google.Hpe.Service.AppShortcuts
{
    /// <summary>
    /// Registration of the app shortcuts module (desktop and start menu shortcuts of the library's games, their
    /// state kept in the user's registry), which starts with the <see cref="Runnable"/> stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAppShortcutsStateStore), typeof(AppShortcutsStateRegistryStore))]
    [Singleton(typeof(IPmiGameIconManager), typeof(PmiGameIconManager))]
    [Singleton(typeof(IAppShortcutsModule), typeof(AppShortcutsModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IAppShortcutsModule>))]
    public interface IAppShortcutsServiceProvider
    {
    }
}
