using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.BsTrace
{
    /// <summary>
    /// Registration of the BsTrace module; it starts with the <see cref="EmulatorCompatible"/> stage, so the trace
    /// process runs while tracing is enabled whether or not anything asks for it; the combined (host and guest) tracing
    /// module, made when first asked for.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IBsTraceModule), typeof(BsTraceModule))]
    [Singleton(typeof(ICombinedTracingModule), typeof(CombinedTracingModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>),
        typeof(SelfStartingEagerService<EmulatorCompatible, IBsTraceModule>))]
    public interface IBsTraceServiceProvider
    {
    }
}
