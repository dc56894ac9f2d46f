/*
 * Extends the game library controller with two awaitable tasks, one for metadata fetching and one
 * for controls fetching, plus a method taking a SingleApp. It also exposes the Android user
 * observable that child scopes receive, typed for test access.
 */
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary {

  internal interface IAndroidGameLibraryControllerTestInterface : IGameLibraryController {
    Task FetchGameMetadataTask { get; }
    Task FetchGameControlsTask { get; }

    void AddAppToLibrary(SingleApp app);
    IAsyncObservableTestInterface<AndroidUsersState.Types.AndroidUser> AndroidUserStateForChildScopes { get; }
  }
}
