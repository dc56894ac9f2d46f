using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// Registration of the EULA checker, which nothing asks for: it starts with the <see cref="Runnable"/> stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(OmahaEulaCheckerModule))]
    [Singleton(typeof(ISelfUpdateModule), typeof(SelfUpdateModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, ISelfUpdateModule>))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, OmahaEulaCheckerModule>))]
    public interface ISelfUpdateServiceProvider
    {
    }
}
