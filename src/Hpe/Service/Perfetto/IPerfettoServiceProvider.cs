using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Perfetto;
using Jab;

namespace Google.Hpe.Service.Perfetto
{
    /// <summary>
    /// Registrations of the Perfetto trace library and tracing module; the module starts with the
    /// <see cref="Runnable"/> stage, as nothing else asks for it.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IPerfettoTrace), typeof(PerfettoTrace))]
    [Singleton(typeof(PerfettoModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, PerfettoModule>))]
    public interface IPerfettoServiceProvider
    {
    }
}
