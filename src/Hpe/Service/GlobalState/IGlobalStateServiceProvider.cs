using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.GlobalState
{
    /// <summary>
    /// Registration of the global state module, which merges the program-wide state into the recorder's events
    /// from the <see cref="Visible"/> stage on.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IGlobalStateModule), typeof(GlobalStateModule))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IGlobalStateModule>))]
    public interface IGlobalStateServiceProvider
    {
    }
}
