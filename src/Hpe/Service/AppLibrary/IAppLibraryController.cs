using Google.Hpe.Scoping;
using Google.Hpe.Service.AndroidUsers;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.AndroidUsers.API;
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary {
  // TestIt.IgnoreDependencyChecks: Throws exception from method.
  public interface IAppLibraryController {
    /// <summary>
    /// Installs the app selected in the request to the chosen APP_Library.
    /// </summary>
    /// <param name="request">Contains the details such as library ID and PackageName of the app to
    /// be installed</param>
    /// <returns>Whether the user has initiated install, and the request is valid.</returns>
    Task<bool> InstallAsync(InstallGameRequest request);

    /// <summary>
    /// Returns a scoped instance of
    /// <see cref="ISingleLibraryAppController"/>.
    /// </summary>
    /// <param name="packageName">The package name of the application in the library.</param>
    /// <param name="isPcGame">Whether the application is a PC game, which is a separate library.</param>
    /// <param name="androidGameLibraryId">The library ID that has the app.</param>
    Scoped<ISingleLibraryAppController> GetAppController(string packageName, bool isPcGame, AppLibraryId androidGameLibraryId);

    /// <summary>
    /// Cancel the installation of the selected app
    /// </summary>
    /// <param name="request">Contains Library ID and PackageName of the app whose installation is to be canceled</param>
    /// <returns>Whether the user has initiated cancel, and the request is valid.</returns>
    Task<bool> CancelInstallAsync(CancelInstallRequest request);

    /// <summary>
    /// Updates the selected game.
    /// </summary>
    /// <param name="request">Containing the library ID and the package name of the game to be updated.</param>
    /// <returns>Whether the user has initiated update, and the request is valid.</returns>
    Task<bool> UpdateGameAsync(UpdateGameRequest request);

    /// <summary>
    /// Launch the installed app.
    /// </summary>
    /// <param name="request">Containing the library ID and the package name of the game to be launched.</param>
    /// <returns>Result of launch operation</returns>
    Task<bool> LaunchAsync(LaunchGameRequest request);

    /// <summary>
    /// An event raised to request foreground control from the platform.
    /// </summary>
    event EventHandler<AllowForegroundWindowArgs> RequestForegroundControl;

    /// <summary>
    /// Re-creates the AppLibrary scope for the given ID. The new scope is created with the provided
    /// IAndroidUserController the given android user scope.
    /// </summary>
    /// <param name="appLibraryId">AppLibraryId for the new AppLibrary scope.</param>
    /// <param name="androidUserScope">AndroidUserScope for the new instance.</param>
    Scoped<AppLibraryId> RecreateInstanceAppLibraryScope(
        AppLibraryId appLibraryId,
        Scoped<IAndroidUserController> androidUserScope);

    /// <summary>
    /// Cleans up AppLibraries in the library that can no longer have its Android user linked.
    /// </summary>
    void CleanUpUnlinkedInstanceAppLibraries();

    /// <summary>
    /// Creates an instance App Library for the Android User Scope provided.
    /// </summary>
    /// <param name="androidUserScope">New Android User Scope.</param>
    /// <param name="androidUserToken">Android user token.</param>
    (AppLibraryId, Scoped<AppLibraryId>) CreateInstanceAppLibrary(
        Scoped<IAndroidUserController> androidUserScope,
        AndroidUserToken androidUserToken);

    /// <summary>
    /// Updates the userProfileProviderCallback
    /// </summary>
    /// <param name="userProfileProviderCallback"> Callback to get user profile from the Profile manager in BSS</param>
    /// <exception cref="ArgumentNullException">Thrown when userProfileProviderCallback is null</exception>
    void SetUserProfileProviderCallback(Func<AppLibraryId, Hpe.Shared.V1.UserProfile> userProfileProviderCallback);
  }
}
