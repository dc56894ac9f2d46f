using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.BackgroundWork
{
    /// <summary>
    /// Registrations of the background work modules; the background mode manager starts with the
    /// <see cref="Runnable"/> stage, as nothing else asks for it.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IBackgroundWorkModule), typeof(BackgroundWorkModule))]
    [Singleton(typeof(IBackgroundModeManagementModule), typeof(BackgroundModeManagementModule))]
    [Transient(typeof(IEagerService<Runnable>),
        typeof(SelfStartingEagerService<Runnable, IBackgroundModeManagementModule>))]
    public interface IBackgroundWorkServiceProvider
    {
    }
}
