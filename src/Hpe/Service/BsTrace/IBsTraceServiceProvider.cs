using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.BsTrace
{
    /// <summary>
    /// Registration of the BsTrace module; it starts with the <see cref="EmulatorCompatible"/> stage, so the trace
    /// process runs while tracing is enabled whether or not anything asks for it.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IBsTraceModule), typeof(BsTraceModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>),
        typeof(SelfStartingEagerService<EmulatorCompatible, IBsTraceModule>))]
    public interface IBsTraceServiceProvider
    {
    }
}
