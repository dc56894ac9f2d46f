using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState
{
    /// <summary>
    /// The one state of the PC game libraries, written by the PC game library module and read
    /// through the PC game library state module.
    /// </summary>
    public sealed class PcGameLibraryModuleStateHolder
    {
        public MutableProtoObservable<PcGameLibraryModuleState> State { get; } = new(new PcGameLibraryModuleState());
    }
}
