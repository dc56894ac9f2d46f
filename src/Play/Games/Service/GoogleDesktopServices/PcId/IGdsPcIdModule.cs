using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.GoogleDesktopServices.PcId
{
    /// <summary>
    /// The PC id that Google Desktop Services (another program on this PC) assigns to it. The
    /// gateway sends it with every call, and the calls that need it wait for it.
    /// </summary>
    public interface IGdsPcIdModule
    {
        /// <summary>The current PC id state; its PcId is empty while there is none.</summary>
        IAsyncObservable<PcIdState> ObservablePcIdState { get; }
    }
}
