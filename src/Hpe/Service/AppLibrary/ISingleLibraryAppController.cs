using Google.Hpe.Service.V1;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.AppLibrary {
  // TestIt.IgnoreDependencyChecks: factory for this class is throwing exception.
  public interface ISingleLibraryAppController {
    /// <summary>
    /// Uninstalls this particular installed app.
    /// </summary>
    /// <param name="request">Containing the library ID and package name of the game to be
    /// uninstalled.</param>
    /// <returns>Whether the user has initiated an uninstall, and the request is valid.</returns>
    Task<bool> UninstallAsync(UninstallGameRequest request);

    /// <summary>
    /// Launches this particular installed app.
    /// </summary>
    /// <param name="request">Contains extraInputs</param>
    /// <param name="forceLaunch">Optional bool, true to cancel any pending uninstalls, configs...</param>
    /// <returns>Whether the user has initiated launch, and the request is valid.</returns>
    Task<bool> LaunchAsync(LaunchGameRequest request, bool forceLaunch = false);

    /// <summary>
    /// Factory interface that creates the instance of SingleAppController.
    /// </summary>
    public interface IFactory {
      /// <summary>
      /// Creates the instance of SingleAppController.
      /// </summary>
      /// <param name="singleAppObservable">Observes lifecycle information of app.</param>
      /// <param name="appInstallationPulseMonitor">An instance of IAppInstallationPulseMonitor.</param>
      /// <param name="appLibraryRecorderWrapper">AppLibraryRecorderWrapper to create recorder objects.</param>
      /// <param name="androidUserController">An instance of android user controller.</param>
      /// <param name="androidUserStateFromParent">An observable of android user state.</param>
      /// <param name="phenotypeFlagsController">Phenotype flags controller to obtain phenotype flags.</param>
      /// <returns>The instance of SingleAppController.</returns>
      AndroidAppScopes.SingleLibraryAppScope Create(
          MutableProtoObservable<SingleApp> singleAppObservable,
          IAppInstallationPulseMonitor appInstallationPulseMonitor,
          IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
          IAndroidUserController androidUserController,
          IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent,
          IPhenotypeFlagsController phenotypeFlagsController);
    }
  }
}
