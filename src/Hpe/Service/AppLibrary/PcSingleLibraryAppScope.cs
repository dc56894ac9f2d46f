/*
 * Uninstalls a single PC library game by running the uninstaller named in the registry, records
 * uninstall metrics, and keeps the shared app library state in step with whether the game is still
 * registered. UninstallAsync uses an atomic flag to reject overlapping runs and delegates to
 * UninstallInternalAsync. That method saves the installed game into a user-initiated uninstall
 * record, then starts the uninstaller under the job object. After the process ends or fails,
 * CheckUninstallResult re-reads the registry. If the uninstall value is gone, it removes the game
 * from state and queues a GDS report in the background. Otherwise it restores the installed game
 * from the saved record.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Play.Games.Service.GoogleDesktopServices.Apps;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Util.Processes;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using LogPrivacy = Google.Hpe.Utils.Logging.PrivacyLevel;
using Strings = System.Runtime.CompilerServices.FormattableStringFactory;

namespace Google.Hpe.Service.AppLibrary
{
  /// <summary>
  /// Represents an 'app scope' associated with a PC game library entry.
  /// The scope is the scope for app's services, such as launching and installing.
  /// </summary>
  public class PcSingleLibraryAppScope : ISingleLibraryAppController
  {
    /// <summary>
    /// Every dependency is required to be non-null, so a scope cannot be built without its
    /// recorder, process factory and registry helper.
    /// </summary>
    internal PcSingleLibraryAppScope(
        PcLibraryGame pcLibraryGame,
        MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateObservable,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        IJobObject jobObject,
        IPhenotypeFlagsController phenotypeFlagsController,
        IGdsPackageManagerController gdsPackageManagerController,
        IPcGameLibraryUtil pcGameLibraryUtil,
        SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory)
    {
      _pcLibraryGame = Require.NotNull(pcLibraryGame);
      _appLibraryModuleStateObservable = Require.NotNull(appLibraryModuleStateObservable);
      _appLibraryRecorderWrapper = Require.NotNull(appLibraryRecorderWrapper);
      _jobObject = Require.NotNull(jobObject);
      _phenotypeFlagsController =
        Require.NotNull(phenotypeFlagsController);
      _gdsPackageManagerController =
        Require.NotNull(gdsPackageManagerController);
      _pcGameLibraryUtil = Require.NotNull(pcGameLibraryUtil);
      _simpleExecutableProcessWrapperFactory = Require.NotNull(simpleExecutableProcessWrapperFactory);
    }

    // A PC game is launched by PcGameLibrary, not through its app scope, so the scope declines.
    public Task<bool> LaunchAsync(LaunchGameRequest request, bool forceLaunch = false) => Task.FromResult(false);

    public async Task<bool> UninstallAsync(UninstallGameRequest request)
    {
      // Only one uninstall runs per scope at a time. If the flag was already set, this call logs a
      // failure for the package and returns false, leaving the running uninstall alone.
      if (_uninstallStarted.GetAndSet(true))
      {
        _appLibraryRecorderWrapper.LogUninstallFailure(
          UninstallFailureReasonWrapper.Types.UninstallFailureReason.EmptyUninstallStringInRegistry,
          _pcLibraryGame.GameData.PackageName);
        return false;
      }
      _log.Debug(Strings.Create("Uninstall started."));
      try
      {
        return await UninstallInternalAsync(request);
      }
      finally
      {
        _log.Debug(Strings.Create("Uninstall finished."));
        // Clearing the flag in finally lets a later uninstall proceed even when the internal run
        // throws.
        _uninstallStarted.Value = false;
      }
    }

    /// <summary>
    /// True from the moment an uninstall starts until UninstallInternalAsync completes, which
    /// includes the whole wait for the uninstaller process.
    /// </summary>
    public bool IsUninstalling()
    {
      return _uninstallStarted.Value;
    }

    private async Task<bool> UninstallInternalAsync(UninstallGameRequest request)
    {
      // Metrics and the state lookup in this method use the package name from the request.
      // CheckUninstallResult uses the game's own package name instead.
      var packageName = request.PackageName;
      _appLibraryRecorderWrapper.LogUninstallAttempt(packageName);

      var dynastyMetadata = _pcLibraryGame.GameData.DynastyMetadata;

      // If the registry value is already gone, the game counts as uninstalled without running
      // anything. The check runs without events so that only the success event below is logged. It
      // can still remove the game from state.
      if (CheckUninstallResult(withEvents: false))
      {
        _appLibraryRecorderWrapper.LogUninstallSuccess(packageName);
        return true;
      }

      var uninstallString = _pcGameLibraryUtil.FindRegValue(
          dynastyMetadata.UninstallationDetails.UninstallRegistryLocation);

      // A missing or empty uninstall string leaves nothing to run. The attempt fails here, before
      // any state has been changed.
      if (string.IsNullOrEmpty(uninstallString))
      {
        _appLibraryRecorderWrapper.LogUninstallFailure(
            UninstallFailureReasonWrapper.Types.UninstallFailureReason.EmptyUninstallStringInRegistry,
            packageName);

        return false;
      }

      _log.Debug(
          Strings.Create("Reg value of "),
          Strings.Create("{0} is ",
                         dynastyMetadata.UninstallationDetails.UninstallRegistryLocation.ValueName),
          Strings.Create("{0}", uninstallString));

      var (fileName, arguments) = SplitUninstallString(uninstallString);

      // Elevation is requested by switching to shell execute when the game's uninstall details
      // require it.
      var uninstallProcess = _simpleExecutableProcessWrapperFactory.Create(
        fileName,
        arguments,
        _jobObject,
        useShellExecute: dynastyMetadata.UninstallationDetails.RequiresElevation);

      // Before the uninstaller starts, the current installed game is saved into a
      // UserInitiatedUninstall record with Started status. CheckUninstallResult later uses that
      // saved game to restore InstalledGame if the uninstall does not take effect. Nothing is
      // recorded if the package is missing from state or has no installed game.
      _appLibraryModuleStateObservable.Mutate(state =>
      {
        PcApp pcApp;
        if (state.PcGames.TryGetValue(packageName, out pcApp) &&
            pcApp.InstalledGame != null)
        {
          pcApp.UserInitiatedUninstall = new UserInitiatedUninstall
          {
            Request = request,
            PcLibraryGame = pcApp.InstalledGame,
            Status = UserInitiatedUninstall.Types.Status.Started
          };
          return true;
        }
        return false;
      });

      // Returns true once the process exits, regardless of its exit code. The real outcome is
      // decided by the registry check in finally, which also runs when starting or waiting throws
      // and the method returns false.
      try
      {
        uninstallProcess.StartOrResume();
        await uninstallProcess.WaitForExitAsync();
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        _log.Info(Strings.Create(
          "Uninstaller completed for {0}", _pcLibraryGame.GameData.PackageName));
        CheckUninstallResult(withEvents: true);
      }
    }

    internal static (string FileName, string Arguments) SplitUninstallString(string uninstallString)
    {
      var fileName = uninstallString;
      var arguments = "";

      if (uninstallString.Contains('"'))
      {
        // For MSI base games, split measures define an uninstall string that needs to be split into
        // file and arguments
        var uninstallElements = uninstallString.Split('"');
        if (uninstallElements.Length == 3)
        {
          fileName = uninstallElements[1];
          arguments = uninstallElements[2];
        }
      }
      return (fileName, arguments);
    }

    /// <summary>
    /// Runs the same check without events, so when the registry value is gone this call also
    /// removes the game from state and queues the GDS report.
    /// </summary>
    public bool CheckIfUninstalled()
    {
      return CheckUninstallResult(withEvents: false);
    }

    private bool CheckUninstallResult(bool withEvents)
    {
      var isUninstalled = false;
      var packageName = _pcLibraryGame.GameData.PackageName;
      var dynastyMetadata = _pcLibraryGame.GameData.DynastyMetadata;

      // The registry uninstall value is the sole signal here of whether the game is still
      // installed.
      if (string.IsNullOrEmpty(_pcGameLibraryUtil.FindRegValue(
          dynastyMetadata.UninstallationDetails.UninstallRegistryLocation)))
      {
        _log.Debug(Strings.Create("{0} not found in the registry.", packageName));
        // True only when the registry value is gone and the package was both present in state and
        // removed. If the package was already absent from state, the result is false, and a
        // failure is logged when events are on.
        isUninstalled =
            _appLibraryModuleStateObservable.Mutate(state =>
            {
              if (state.PcGames.Remove(packageName))
              {
                _log.Debug(Strings.Create("{0} uninstalled successfully.", packageName));
                // Explicitly add the scope cleanup task to the background tasks, even though the login
                // task may already be registered. This allows us to capture metrics occurring during
                // the uninstallation process, enabling us to distinguish uninstallations conducted
                // via the UI from silent ones, as silent uninstallations are not initiated through
                // the UI flow. It is crucial to note that some uninstallation processes can run
                // in the background indefinitely. Therefore, States should not retain a reference to
                // this task; doing so may prevent it from disposing, even if the process has
                // concluded.
                BackgroundOperations.Add(RecordUninstallToGdsAsync(packageName));
                if (withEvents)
                  _appLibraryRecorderWrapper.LogUninstallSuccess(packageName);
                return true;
              }
              if (withEvents)
                _appLibraryRecorderWrapper.LogUninstallFailure(
                  UninstallFailureReasonWrapper.Types.UninstallFailureReason.MissingGameFromAppLibraryState,
                  packageName);
              return false;
            });
      }
      else
      {
        // Uninstallation failed, it still exists in the registry
        _log.Info(Strings.Create(
          "{0} still found in the registry, revert the uninstall.", packageName));
        if (withEvents)
          _appLibraryRecorderWrapper.LogUninstallFailure(
            UninstallFailureReasonWrapper.Types.UninstallFailureReason.
              ProcessCompletedButGameNotInRegistry,
            packageName);

        // Return the state back to what it was before uninstalling
        _appLibraryModuleStateObservable.Mutate(state =>
        {
          PcApp pcApp;
          if (state.PcGames.TryGetValue(packageName, out pcApp) && pcApp != null)
          {
            // Restores InstalledGame from the game saved when the uninstall began. Without a saved
            // record nothing changes, and the UserInitiatedUninstall record itself is left in
            // place.
            if (pcApp.UserInitiatedUninstall?.PcLibraryGame is { } pcLibraryGame)
            {
              pcApp.InstalledGame = pcLibraryGame;
              return true;
            }
          }
          return false;
        });
      }

      // Stays false on the still-registered path even when the revert succeeds.
      return isUninstalled;
    }

    /// <summary>
    /// Records uninstalls from Play Games if the feature flag is on.
    /// </summary>
    private async Task RecordUninstallToGdsAsync(string packageName)
    {
      if (!_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature
        .EnableInstallReferrerReporting)
      {
        return;
      }
      // Exceptions are logged and swallowed because this task is handed to BackgroundOperations,
      // and no caller here awaits it.
      try
      {
        await _gdsPackageManagerController.RecordUninstallAsync(packageName);
      }
      catch (Exception e)
      {
        _log.Warn(Strings.Create("Failed to record uninstall with GDS {0}", e));
      }
    }

    #region Logger members

    private static readonly Logger _log = Logger.ForEnclosingType();

    #endregion

    private readonly PcLibraryGame _pcLibraryGame;
    private readonly MutableProtoObservable<AppLibraryModuleState>
      _appLibraryModuleStateObservable;
    private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;
    private readonly IJobObject _jobObject;
    private readonly IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly IGdsPackageManagerController _gdsPackageManagerController;
    private readonly IPcGameLibraryUtil _pcGameLibraryUtil;
    private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;

    /// <summary>
    /// Set by UninstallAsync to reject overlapping uninstalls and read by IsUninstalling.
    /// </summary>
    private AtomicBoolean _uninstallStarted;
  }
}
