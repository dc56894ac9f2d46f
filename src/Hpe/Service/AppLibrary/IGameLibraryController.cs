using System;
using Google.Play.Games.Service.AndroidUsers.API;
using System.Threading.Tasks;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// Common contract for the Android and PC game libraries, since both test interfaces extend it.
  /// Install, update and cancel report with a bool whether the user started the action and the
  /// request was valid. Launch returns a LaunchGameResult instead. CancelInstall is the only
  /// synchronous operation. GetAppController returns a Scoped controller, and ResetLibrary takes
  /// the host system state that caused the reset. The whole library shares one Scope through
  /// AsScope.
  /// </summary>
  public interface IGameLibraryController {
    /// <summary>
    /// Installs an already cached game to the user selected game library.
    /// </summary>
    /// <param name="request">Containing library id, the package name of the game to be installed.</param>
    /// <returns>Whether the user has initiated install, and the request is valid.</returns>
    Task<bool> InstallAsync(InstallGameRequest request);

    /// <summary>
    /// Launches an installed game to the user selected game library.
    /// </summary>
    /// <param name="request">Containing the library ID and the package name of the game to be launched.</param>
    /// <returns>An enum for launchGameResult.</returns>
    Task<LaunchGameResult> LaunchAsync(LaunchGameRequest request);

    /// <summary>
    /// Cancel the installation of the selected game.
    /// </summary>
    /// <param name="request">Containing the library ID and the package name of the game whose install is to be canceled.</param>
    /// <returns>Whether the user has initiated cancellation, and the request is valid.</returns>
    bool CancelInstall(CancelInstallRequest request);

    /// <summary>
    /// Updates the selected game.
    /// </summary>
    /// <param name="request">Containing the library ID and the package name of the game to be updated.</param>
    /// <returns>Whether the user has initiated update, and the request is valid.</returns>
    Task<bool> UpdateGameAsync(UpdateGameRequest request);

    /// <summary>
    /// Gets an UnnamedCreationContext-scoped instance of <see cref="ISingleLibraryAppController"/>.
    /// </summary>
    /// <param name="packageName">The package name of the application in the library.</param>
    Scoped<ISingleLibraryAppController> GetAppController(string packageName);

    /// <summary>
    /// The scope for this object. Can be used for other services so they can share the same scope.
    /// </summary>
    Scope AsScope { get; }

    /// <summary>
    /// Resets this game library with the given reason for host system change.
    /// </summary>
    void ResetLibrary(HostSystemStateWrapper.Types.HostSystemState reason);

    /// <summary>
    /// Whether the app with the given package name is installed in this game library.
    /// </summary>
    /// <param name="packageName">The package name of the application in the library.</param>
    bool IsAppInstalled(string packageName);

    /// <summary>
    /// Interface for the factory class that generates instances of GameLibraryController.
    /// </summary>
    public interface IFactory {
      /// <summary>
      /// Creates an instance of GameLibraryController.
      /// </summary>
      /// <param name="androidGameLibraryStateObservableRef">Reference of androidGameLibraryState observable.</param>
      /// <param name="androidUserControllerScope">AndroidUserControllerScope for the game library.</param>
      /// <param name="appLibraryModuleStateRef">AppLibraryState instance for the game library.</param>
      /// <param name="installIntentAttributesManager">The IIntentAttributesManager instance</param>
      /// <returns>The new instance</returns>
      AndroidGameLibrary Create(
          MutableProtoObservable<AndroidGameLibraryState> androidGameLibraryStateObservableRef,
          Scoped<IAndroidUserController> androidUserControllerScope,
          MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateRef,
          IInstallIntentAttributesManager installIntentAttributesManager);
    }

    /// <summary>
    /// Separate from IFactory: this factory gets the module state observable rather than a
    /// per-library state, a recorder wrapper, and no Android user scope. Foreground control
    /// requests go through a delegate that takes an nint.
    /// </summary>
    public interface IPcGameLibraryFactory {
      /// <summary>
      /// Creates an instance of PcGameLibrary
      /// </summary>
      /// <param name="appLibraryModuleStateObservableRef">Reference of AppLibraryModule state observable.</param>
      /// <param name="appLibraryRecorderWrapper">AppLibraryRecorderWrapper to create recorder objects.</param>
      /// <param name="requestForegroundControl">The delegate for requesting foreground control.</param>
      PcGameLibrary Create(
          MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateObservableRef,
          Metrics.IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
          Action<nint> requestForegroundControl);
    }
  }
}
