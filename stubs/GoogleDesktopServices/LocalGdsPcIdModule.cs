// Stand-in for the PC id service of Google Desktop Services, a separate host program that registers
// this PC and hands out its PC id; it can't be had here. The stand-in makes a PC id once, keeps it in
// the program's data store, and publishes it, so the calls that need one (the userdata key backup,
// content sync, the gateway) have it; nothing registers the PC with a server.
using System;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.GoogleDesktopServices.PcId;

/// <summary>
/// An <see cref="IGdsPcIdModule"/> whose PC id is made on this PC and kept in the data store.
/// </summary>
public class LocalGdsPcIdModule : IGdsPcIdModule
{
    private readonly MutableObservable<PcIdState> _pcIdState;

    public LocalGdsPcIdModule(IDataStore dataStore)
    {
        var pcIdState = dataStore.Load<PcIdState>();
        if (string.IsNullOrEmpty(pcIdState.PcId))
        {
            pcIdState.PcId = Guid.NewGuid().ToString("N");
            _ = dataStore.SaveAsync(pcIdState);
        }

        _pcIdState = new MutableObservable<PcIdState>(pcIdState);
    }

    public IAsyncObservable<PcIdState> ObservablePcIdState => _pcIdState;
}
