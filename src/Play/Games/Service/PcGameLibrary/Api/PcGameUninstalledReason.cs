using Google.Hpe.Scoping;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// Why a PC game's scope ended: the game was uninstalled.
    /// </summary>
    public class PcGameUninstalledReason : SingletonReason<PcGameUninstalledReason>
    {
    }
}
