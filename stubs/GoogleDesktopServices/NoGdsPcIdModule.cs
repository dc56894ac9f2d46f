// Stand-in for the PC id service of Google Desktop Services, a separate host program that registers
// this PC and hands out its PC id; it can't be had here. With no such program to ask, the stand-in
// publishes a state with no PC id, so the gateway calls that need one wait for it and then report
// it unavailable.
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.GoogleDesktopServices.PcId;

/// <summary>
/// An <see cref="IGdsPcIdModule"/> for a PC without Google Desktop Services: no PC id.
/// </summary>
public class NoGdsPcIdModule : IGdsPcIdModule
{
    private readonly MutableObservable<PcIdState> _pcIdState = new(new PcIdState());

    public IAsyncObservable<PcIdState> ObservablePcIdState => _pcIdState;
}
