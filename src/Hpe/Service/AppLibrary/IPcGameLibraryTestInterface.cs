using Google.Hpe.Service.V1;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.PcGameLibrary.Api;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary {

  /// <summary>
  /// This must be public, unlike the other test interfaces, because the public IAppLibraryModule
  /// exposes it. Tests use it to drive state processing and await the loading of dynasty games.
  /// </summary>
  public interface IPcGameLibraryTestInterface : IGameLibraryController {

    /// <summary>
    /// Processes all state change records present in the pc game library at that time.
    /// </summary>
    /// <returns>A task to await for the end of the processing.</returns>
    Task ProcessAllStateChangesAsync();

    /// <summary>
    /// The user task of the LoadAllDynastyGamesAsync().
    /// Task of loading all dynasty games and storing in the library.
    /// </summary>
    Task LoadAllDynastyGamesTask { get; }

    /// <summary>
    /// Gets the list of available dynasty games of DMS account, if any.
    /// </summary>
    /// <returns>List of available dynasty games of DMS account</returns>
    public List<string> GetAvailableDynastyGames();
  }
}
