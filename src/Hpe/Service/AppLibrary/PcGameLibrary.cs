/*
 * Keeps the PC side of a game library in a shared observable state. It loads the account's catalog
 * of DynastyGame entries, reconciles that catalog with the cached PcGames map, and drives
 * installs, launches and the detection of uninstalls. An email change or a periodic timer commits
 * a MaintenanceRequest; that request queues a serialized catalog load, which sets the library
 * status and then adds sideloaded games or drops unavailable ones. InstallAsync inserts a pending
 * entry, downloads an .exe or .wpk into a per-package staging folder and runs the installer; when
 * the installer exits, the registry decides whether the entry becomes an installed game or is
 * removed. Registry watchers, per-package scopes and download token sources live in dictionaries
 * keyed by package name and are cleared together on reset, and activation must obtain the flags
 * controller before anything reads flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Microsoft.Win32;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Service.GoogleDesktopServices.Apps;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util.Processes;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.AppLibrary
{
  /// <summary>
  /// Derives from Scope, so hosted helpers, background operations and the watchers it starts share
  /// its lifetime. Activation sanitizes the cached state, and going active starts the refresh
  /// loops.
  /// </summary>
  public class PcGameLibrary : Scope, IPcGameLibraryTestInterface, IGameLibraryController
  {
    /// <summary>
    /// Native error code that a Win32Exception carries when starting the process is cancelled.
    /// TryForegroundInstallerAsync maps it to UserCancelledInstall instead of ProcessStartFailure.
    /// </summary>
    const int Win32ErrorCancelled = 1223;
    readonly IWindowedProcessWrapperUtil _windowedProcessWrapperUtil;
    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// Holds one entry per package with an active download or extraction. InstallAsync adds the
    /// entry, MarkInstallResult removes it and CancelInstall cancels through it, so cancelling only
    /// works until that phase ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, GameDownloaderInfo> _gameDownloaderCancellationDict = new();
    /// <summary>
    /// Per-package scopes that GetAppController creates on demand. An entry is replaced once its
    /// scope is no longer valid, and it is dropped when the game leaves the library.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScopedEntitySource<ISingleLibraryAppController>> _gameScopes = new();
    /// <summary>
    /// Registry change watchers keyed by package name. Adding a watcher first stops any earlier one
    /// for the same package, so at most one runs per package.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagementEventWatcher> _registryWatchers = new();
    /// <summary>
    /// Tail of a chain of catalog loads. Each refresh is appended with ContinueWithAsync, so loads
    /// never overlap and run in the order they were requested.
    /// </summary>
    private Task _loadAllDynastyGamesTask = Task.CompletedTask;

    private readonly IPcGameDownloader _downloader;
    private readonly IAccountsModule _accountsModule;
    private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModule;
    private readonly IWpkReader _wpkReader;
    private readonly MutableProtoObservable<AppLibraryModuleState> _appLibraryModuleStateObservable;
    private readonly IDialogService _dialogService;
    private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;
    private readonly IPhenotypeModule _phenotypeModule;
    private readonly Action<nint> _requestForegroundControl;
    private readonly IJobObject _jobObject;
    private readonly IIoOperations _ioOperations;
    private readonly IClock _clock;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IDelayer _delayer;
    private readonly IAvailableDynastyGamesManager _availableDynastyGamesManager;
    private readonly MutableObservable<MaintenanceRequest> _periodicMaintenanceState;
    private readonly IGdsPackageManagerController _gdsPackageManagerController;
    private readonly IAcquisitionResolver _acquisitionResolver;
    private readonly IPcGameLibraryUtil _pcGameLibraryUtil;
    private readonly IPcGameWaypointPublisher _pcGameWaypointPublisher;
    private readonly IBssCrashReporter _crashReporter;
    private readonly ISessionTokenResolver.IFactory _sessionTokenResolverFactory;
    private readonly IDownloadSpeedCalculator.IFactory _speedCalculatorFactory;
    private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;
    private IPhenotypeFlagsController _phenotypeFlagsController;
    /// <summary>
    /// Catalog from the last successful load, keyed by package name. It is null before the first
    /// load and after a failed load for a new account, and empty after ResetLibrary;
    /// IsGameAvailable returns false in all three cases.
    /// </summary>
    private IReadOnlyDictionary<string, DynastyGame> _allDynastyGames;
    /// <summary>
    /// One-shot flag that lets a download ask for foreground control at most once, when it reaches
    /// 90%, and MarkInstallResult clears it. It is a single field on the instance, so all packages
    /// share it.
    /// </summary>
    private bool _requestedForegroundDuringDownload;

    /// <summary>
    /// Builds the concrete downloader and WPK reader from the injected HTTP manager and IO
    /// operations. It then delegates to the internal constructor, which takes those two objects
    /// directly.
    /// </summary>
    [AutoFactory(FactoryBaseType = typeof(IGameLibraryController.IPcGameLibraryFactory))]
    public PcGameLibrary([Injected] IAccountsModule accountsModule,
                         [Injected] IResolvable<IPcGameSessionModule> pcGameSessionModule,
                         [Injected] IDialogService dialogService,
                         [Injected] IPhenotypeModule phenotypeModule,
                         [Injected] IHttpRequestManager httpRequestManager,
                         [Injected] IJobObject jobObject,
                         [Injected] IIoOperations ioOperations,
                         [Injected] IDelayer delayer,
                         [Injected] IClock clock,
                         [Injected] IBattlestarEnvironment battlestarEnvironment,
                         [Injected] IGdsPackageManagerController gdsPackageManagerController,
                         [Injected] IAcquisitionResolver acquisitionResolver,
                         [Injected] IAvailableDynastyGamesManager availableDynastyGamesManager,
                         [Injected] IPcGameLibraryUtil pcGameLibraryUtil,
                         [Injected] IWindowedProcessWrapperUtil windowedProcessWrapperUtil,
                         [Injected] IPcGameWaypointPublisher pcGameWaypointPublisher,
                         [Injected] IBssCrashReporter crashReporter,
                         [Injected] ISessionTokenResolver.IFactory sessionTokenResolverFactory,
                         [Injected] IDownloadSpeedCalculator.IFactory speedCalculatorFactory,
                         [Injected] SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory,
                         MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateObservable,
                         IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
                         Action<nint> requestForegroundControl)
      : this(new PcGameDownloader(httpRequestManager),
             windowedProcessWrapperUtil,
             new WpkReader(ioOperations),
             accountsModule,
             pcGameSessionModule,
             appLibraryModuleStateObservable,
             dialogService,
             appLibraryRecorderWrapper,
             phenotypeModule,
             requestForegroundControl,
             jobObject,
             ioOperations,
             clock,
             delayer,
             battlestarEnvironment,
             gdsPackageManagerController,
             acquisitionResolver,
             availableDynastyGamesManager,
             pcGameLibraryUtil,
             pcGameWaypointPublisher,
             crashReporter,
             sessionTokenResolverFactory,
             speedCalculatorFactory,
             simpleExecutableProcessWrapperFactory)
    {
    }

    /// <summary>
    /// Stores each dependency after a null check and resets the library status to Unknown. It seeds
    /// the maintenance observable with an empty email and hosts the catalog manager so that the
    /// manager lives within this scope.
    /// </summary>
    internal PcGameLibrary(IPcGameDownloader pcGameDownloader,
                           IWindowedProcessWrapperUtil windowedProcessWrapperUtil,
                           IWpkReader wpkReader,
                           IAccountsModule accountsModule,
                           IResolvable<IPcGameSessionModule> pcGameSessionModule,
                           MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateObservable,
                           IDialogService dialogService,
                           IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
                           IPhenotypeModule phenotypeModule,
                           Action<nint> requestForegroundControl,
                           IJobObject jobObject,
                           IIoOperations ioOperations,
                           IClock clock,
                           IDelayer delayer,
                           IBattlestarEnvironment battlestarEnvironment,
                           IGdsPackageManagerController gdsPackageManagerController,
                           IAcquisitionResolver acquisitionResolver,
                           IAvailableDynastyGamesManager availableDynastyGamesManager,
                           IPcGameLibraryUtil pcGameLibraryUtil,
                           IPcGameWaypointPublisher pcGameWaypointPublisher,
                           IBssCrashReporter crashReporter,
                           ISessionTokenResolver.IFactory sessionTokenResolverFactory,
                           IDownloadSpeedCalculator.IFactory speedCalculatorFactory,
                           SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory)
    {
      _downloader = Require.NotNull(pcGameDownloader);
      _windowedProcessWrapperUtil = Require.NotNull(windowedProcessWrapperUtil);
      _wpkReader = Require.NotNull(wpkReader);
      _accountsModule = Require.NotNull(accountsModule);
      _pcGameSessionModule = Require.NotNull(pcGameSessionModule);
      _appLibraryModuleStateObservable = Require.NotNull(appLibraryModuleStateObservable);
      _dialogService = Require.NotNull(dialogService);
      _appLibraryRecorderWrapper = Require.NotNull(appLibraryRecorderWrapper);
      _phenotypeModule = Require.NotNull(phenotypeModule);
      _requestForegroundControl = Require.NotNull(requestForegroundControl);
      _jobObject = Require.NotNull(jobObject);
      _ioOperations = Require.NotNull(ioOperations);
      _clock = Require.NotNull(clock);
      _delayer = Require.NotNull(delayer);
      _gdsPackageManagerController = Require.NotNull(gdsPackageManagerController);
      _acquisitionResolver = Require.NotNull(acquisitionResolver);
      // The status starts as Unknown on every construction, whatever the cached state held. After
      // that only a catalog load or ResetLibrary changes it.
      _appLibraryModuleStateObservable.Mutate(state =>
      {
        state.PcGameLibraryStatus = PcGameLibraryStatus.Unknown;
        return true;
      });
      _pcGameLibraryUtil = Require.NotNull(pcGameLibraryUtil);
      _pcGameWaypointPublisher = Require.NotNull(pcGameWaypointPublisher);
      _crashReporter = Require.NotNull(crashReporter);
      // The refresh consumer skips requests with an empty email, so no catalog load starts until
      // ObserveEmailChangesAsync commits a real account.
      _periodicMaintenanceState = new MutableObservable<MaintenanceRequest>(
        new MaintenanceRequest("", _clock.UtcNow, LoadDynastyGamesSource.None));
      _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
      _availableDynastyGamesManager = Host(availableDynastyGamesManager);
      _sessionTokenResolverFactory = Require.NotNull(sessionTokenResolverFactory);
      _speedCalculatorFactory = Require.NotNull(speedCalculatorFactory);
      _simpleExecutableProcessWrapperFactory = Require.NotNull(simpleExecutableProcessWrapperFactory);
    }

    protected override async Task OnActivatingAsync()
    {
      // The flags controller is null until this line runs, and every flag read in this class
      // depends on it. It has to be assigned before SanitizeCachedStateOnStartup, whose uninstall
      // reporting reads a flag.
      _phenotypeFlagsController = await AddGuardiansAsync(_phenotypeModule.FlagsController);
      SanitizeCachedStateOnStartup();
    }

    private PcGameLibraryStatus CurrentStatus =>
      _appLibraryModuleStateObservable.GetCurrentState().PcGameLibraryStatus;

    /// <summary>
    /// Ends with a separator so that the prefix checks in CreateInstallFilesDirectory and
    /// CleanUpInstallFiles do not accept a sibling folder such as game_installs2.
    /// </summary>
    private string StagingBaseDir =>
      Path.GetFullPath(Path.Combine(_battlestarEnvironment.LocalAppDataDir, "game_installs")) +
      Path.DirectorySeparatorChar;

    Task IPcGameLibraryTestInterface.LoadAllDynastyGamesTask => _loadAllDynastyGamesTask;


    /// <summary>
    /// Subscribes to the WMI RegistryKeyChangeEvent for the game's uninstall key so that uninstalls
    /// done outside this library are noticed. Any failure, such as a missing key or a path with
    /// fewer than three segments, is only logged and leaves the game without a watcher.
    /// </summary>
    private void AddRegistryWatcher(DynastyGame game)
    {
      _log.Debug($"Adding Reg Watcher for {game.PackageName}");
      try
      {
        using var regKey =
          _pcGameLibraryUtil.FindRegKey(game.DynastyMetadata.UninstallationDetails.UninstallRegistryLocation);
        if (regKey == null)
        {
          _log.Warn(
            $"Could not find registry key for uninstallation",
            $"details of {game.PackageName}. Not adding watcher.");
          return;
        }

        var regPath = regKey.Name;
        // Splits the path into hive, top-level key and the rest. For example,
        // HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Game gives the hive HKEY_LOCAL_MACHINE, the parent
        // SOFTWARE and the subkey Vendor\Game; the limit of 3 keeps any deeper backslashes inside
        // the subkey.
        var parts = regPath.Split(['\\'], 3);
        if (parts.Length != 3)
        {
          throw new Exception($"The path {regPath} needs to have 3 segments but has {parts.Length}");
        }

        var regHive = parts[0];
        var regParentPath = parts[1];
        // WQL string literals need backslashes doubled and single quotes escaped, so Vendor\Game
        // becomes Vendor\\Game inside the query. The separators added below are already written
        // doubled for the same reason.
        var regSubkeyPath = parts[2].Replace("\\", "\\\\").Replace("'", "\\'");
        // A key opened in the 32-bit view under SOFTWARE is stored under Wow6432Node, and the
        // query must name that stored path. With this branch the example becomes
        // SOFTWARE\\Wow6432Node\\Vendor\\Game.
        if (regKey.View == RegistryView.Registry32 && "SOFTWARE".Equals(
                regParentPath,
                StringComparison.InvariantCultureIgnoreCase))
        {
          regPath = regParentPath + "\\\\Wow6432Node\\\\" + regSubkeyPath;
        }
        else
        {
          regPath = regParentPath + "\\\\" + regSubkeyPath;
        }

        // HKEY_CURRENT_USER has special handling in WMI. You cannot create an event watcher
        // specifically for HKEY_CURRENT_USER, so an alternate structure needs to be used.
        if ("HKEY_CURRENT_USER".Equals(regHive))
        {
          regHive = "HKEY_USERS";
          // The current user's SID becomes the first segment under HKEY_USERS. If the SID is null,
          // the path starts with the separator instead.
          regPath = (WindowsIdentity.GetCurrent().User?.Value ?? "") + "\\\\" + regPath;
        }

        // Stops the watcher being replaced so that it no longer raises events for this package.
        if (_registryWatchers.TryRemove(game.PackageName, out var watcher))
        {
          watcher.Stop();
        }

        var registryWatcher = new ManagementEventWatcher(new WqlEventQuery(
          $"SELECT * FROM RegistryKeyChangeEvent WHERE Hive='{regHive}' AND KeyPath='{regPath}'"));
        // Events arrive on a WMI callback thread. The handler only starts an asynchronous check
        // and returns at once.
        registryWatcher.EventArrived += (_, e) => OnRegistrationChanged(game, e);
        registryWatcher.Start();
        _registryWatchers[game.PackageName] = registryWatcher;
      }
      catch (Exception ex)
      {
        _log.Error($"Error setting up registry watcher for {game.PackageName}: {ex:full}");
      }
    }

    /// <summary>
    /// Starts the uninstall check without awaiting it, so the WMI thread is not held. Errors are
    /// handled inside the async method.
    /// </summary>
    private void OnRegistrationChanged(DynastyGame game, EventArrivedEventArgs eventArgs)
    {
#pragma warning disable CS4014 // This is intentionally launched in fire and forget mode.
      OnRegistrationChangedAsync(game.PackageName);
#pragma warning restore CS4014
    }

    /// <summary>
    /// Re-checks a package after a change to its registry key. Uninstalls started through the app's
    /// own scope are skipped, so only uninstalls done elsewhere are logged here. Any failure to
    /// obtain or use the controller is swallowed with a warning.
    /// </summary>
    private async Task OnRegistrationChangedAsync(string packageName)
    {
      _log.Info($"Received registration event for {packageName}");
      try
      {
        await WhenActive(GetAppController(packageName)).BlockingCall(controller =>
        {
          // The cast relies on GetAppController providing a PcSingleLibraryAppScope, which is the
          // only type it provides.
          var scope = (PcSingleLibraryAppScope)controller;
          if (!scope.IsUninstalling() && scope.CheckIfUninstalled())
          {
            _log.Info($"OnRegistrationChanged uninstall succeeded");
            _appLibraryRecorderWrapper.LogUninstallSuccess(packageName);
          }
        });
      }
      catch
      {
        _log.Warn($"Failed to get the app controller of {packageName}.");
      }
    }

    /// <summary>
    /// Appends a load to _loadAllDynastyGamesTask and runs it on the thread pool. The token lets a
    /// newer maintenance request cancel a load that is still queued or still running.
    /// </summary>
    private void TriggerDynastyGamesRefresh(
      string email,
      LoadDynastyGamesSource source,
      CancellationToken cancellationToken)
    {
      _loadAllDynastyGamesTask =
        _loadAllDynastyGamesTask.ContinueWithAsync(() => Task.Run(
                                                     () => LoadAllDynastyGamesAsync(email, source,
                                                                                    cancellationToken),
                                                     cancellationToken));
    }

    /// <summary>
    /// Loads the catalog for an email, folds it into the shared state, and sets the status in the
    /// finally block. A new account or a status other than Healthy first moves to SettingUp. The
    /// result is Healthy when a dictionary was built, Unhealthy when a load for a new account
    /// produced none, and unchanged for a refresh of the current account.
    /// </summary>
    private async Task LoadAllDynastyGamesAsync(string email, LoadDynastyGamesSource source,
                                                CancellationToken cancellationToken)
    {
      Dictionary<string, DynastyGame> updatedDynastyGames = null;

      try
      {
        _log.Info($"Loading dynasty games for email {email:PII}");
        if (source == LoadDynastyGamesSource.NewAccount || CurrentStatus != PcGameLibraryStatus.Healthy)
        {
          _log.Info($"Moving from {CurrentStatus} into the status of setting up");
          SetPcGameLibraryStatus(PcGameLibraryStatus.SettingUp);
        }

        var availableDynastyGames =
          await _availableDynastyGamesManager.GetAvailableDynastyGamesAsync(email, cancellationToken);
        // An empty list returns before any dictionary is built, so the finally block treats it
        // like a failed load. A null list instead goes on and yields an empty dictionary, which
        // ends as Healthy after the warning below.
        if (availableDynastyGames?.Count == 0)
        {
          return;
        }

        updatedDynastyGames = new Dictionary<string, DynastyGame>();
        if (availableDynastyGames != null)
        {
          foreach (var game in availableDynastyGames)
          {
            // When two entries share a package name, the first is kept and the later one is
            // logged.
            if (!updatedDynastyGames.TryGetValue(game.PackageName, out var existingEntry))
            {
              updatedDynastyGames.Add(game.PackageName, game);
            }
            else
            {
              _log.Error(
                $"Found duplicate games in catalog with same package:",
                $"{game} vs. {existingEntry}");
            }
          }
        }

        if (updatedDynastyGames.Count == 0)
        {
          _log.Warn($"Failed to load Dynasty games during an update operation.");
        }

        _appLibraryModuleStateObservable.Mutate(state =>
        {
          var isUpdated = false;
          // Uses the non-short-circuit | so that all three reconciliation steps run even after one
          // of them reports a change. The mutation reports a change if any step returned true.
          return isUpdated
            | RemoveAnyDynastyGamesFromAndroidLibrary(updatedDynastyGames, state)
            | CheckForSideloadedGames(updatedDynastyGames, email, state)
            | RemoveUnavailableInstalledPcGamesFromLibrary(updatedDynastyGames, state);
        });
      }
      catch (Exception ex)
      {
        switch (ex)
        {
          // Cancellation caused by a newer request is expected and only logged as a warning. Both
          // cases then go through the same finally handling.
          case OperationCanceledException:
            _log.Warn($"Canceled load of dynasty games for email {email}: {ex}");
            break;
          default:
            _log.Error($"Error loading dynasty games for email: {email:PII}: {ex:full}");
            break;
        }
      }
      finally
      {
        // The catalog field is replaced only here, after the state mutation has run. A load that
        // returned early or threw leaves updatedDynastyGames null and falls to the source-based
        // branches.
        if (updatedDynastyGames != null)
        {
          _allDynastyGames = updatedDynastyGames;
          _log.Info($"Moving into the status of healthy with email {email:PII}");
          SetPcGameLibraryStatus(PcGameLibraryStatus.Healthy);
        }
        else if (source == LoadDynastyGamesSource.NewAccount)
        {
          _allDynastyGames = null;
          _log.Info($"Moving into the status of unhealthy with email {email:PII}");
          SetPcGameLibraryStatus(PcGameLibraryStatus.Unhealthy);
        }
        else if (source == LoadDynastyGamesSource.CurrentAccount)
        {
          // The existing status does not need to be changed.
          _log.Info($"Maintaining the existing status of {CurrentStatus} with email {email:PII}");
        }
      }
    }

    /// <summary>
    /// Removes, from every Android library, each catalog game whose EmulatedGameAlsoSupported is
    /// not true, so that the game shows only in the PC library. Returns false without doing any
    /// work when there are no Android libraries.
    /// </summary>
    private bool RemoveAnyDynastyGamesFromAndroidLibrary(
      IReadOnlyDictionary<string, DynastyGame> updatedDynastyGames,
      AppLibraryModuleState state)
    {
      var updated = false;
      if (state.AndroidGameLibraries.Count == 0)
      {
        _log.Debug($"No Android game libraries available in state during Dynasty games cleanup.");
        return false;
      }

      foreach (var library in state.AndroidGameLibraries.Values)
      {
        foreach (var updatedDynastyGame in updatedDynastyGames)
        {
          // Since we know that game is available through loadAllDynastyGames, we only care if they are emulated.

          if (!(updatedDynastyGame.Value?.DynastyMetadata?.InstallationDetails?.EmulatedGameAlsoSupported == true)
              && library.AndroidGames.Remove(updatedDynastyGame.Key))
          {
            _log.Info($"Removed emulated-unsupported Dynasty game {updatedDynastyGame.Key} from Android",
                      $" library {library.LibraryId}");
            updated = true;
          }
        }
      }

      return updated;
    }

    /// <summary>
    /// Finds catalog games that the registry reports as installed but that the state does not hold
    /// as installed. Each one is converted to an installed PcApp, stored, and given a registry
    /// watcher. A game whose exe or title cannot be found is skipped, and an exception while
    /// converting one game is logged without stopping the rest.
    /// </summary>
    private bool CheckForSideloadedGames(
      IReadOnlyDictionary<string, DynastyGame> updatedDynastyGames,
      string email,
      AppLibraryModuleState state)
    {
      _log.Info($"Checking for sideloaded PC games.");
      // Skipping packages that are already installed in the state limits this step to games
      // installed outside the library.
      var installedPackages = state.PcGames.Values.Where(app => app.IsInstalled())
                                   .Select(app => app.PackageName)
                                   .ToHashSet();

      // Find games that are currently available, installed, but not in the registry.
      // This is a common case on first launch as the software might have been shipped as part of the
      // startup image.
      var sideloadedGames = updatedDynastyGames.Values
                                               .Select(game =>
                                               {
                                                 var packageName = game.PackageName;
                                                 if (!installedPackages.Contains(packageName) &&
                                                     CheckGameInstallStatus(game))
                                                 {
                                                   try
                                                   {
                                                     var foundGame =
                                                       ConvertDynastyGameToPcAppInstalledGameIfFound(game);
                                                     if (foundGame != null)
                                                     {
                                                       return foundGame;
                                                     }
                                                   }
                                                   catch (Exception e)
                                                   {
                                                     _log.Error(
                                                       $"Failed to sideload game {game.PackageName}: {e:full}");
                                                   }
                                                 }

                                                 return null;
                                               })
                                               .Where(game => game != null)
                                               .ToList();

      _log.Info($"Sideloaded games count: {sideloadedGames.Count}");
      if (sideloadedGames.Count == 0)
      {
        return false;
      }

      // The state is written before the watchers start. AddRegistryWatcher is keyed by package, so
      // a later call replaces the watcher instead of adding a second one.
      foreach (var game in sideloadedGames)
      {
        state.PcGames[game.PackageName] = game;
      }

      var host = GetAuthenticatedAccountScope(email);
      foreach (var game in sideloadedGames)
      {
        _appLibraryRecorderWrapper.LogInstallPcGameSideloaded(game.PackageName);
        AddRegistryWatcher(game.InstalledGame.GameData);
      }

      return true;
    }

    /// <summary>
    /// Drops every PcGames entry whose package is missing from the new catalog, together with its
    /// registry watcher and its cached scope. Each removal has its own try block, so one failure
    /// does not stop the others.
    /// </summary>
    private bool RemoveUnavailableInstalledPcGamesFromLibrary(
      IReadOnlyDictionary<string, DynastyGame> updatedDynastyGames, AppLibraryModuleState state)
    {
      // This set of packageNames are no longer available for the customer in Rasputin.
      var removeDynastyGames = state.PcGames.Keys.Except(updatedDynastyGames.Keys).ToList();
      var updated = false;
      // For example, if the state holds A, B and C and the catalog has A and C, only B is removed.
      // An empty catalog removes every entry.
      if (removeDynastyGames.Any())
      {
        _log.Info($"Removing {removeDynastyGames.Count} games from",
                  $"AppLibraryModuleState that are no longer available for the user.");
        foreach (var packageName in removeDynastyGames)
        {
          try
          {
            if (state.PcGames.Remove(packageName))
            {
              _log.Info($"Removed {packageName} from AppLibraryModuleState as it's no longer",
                        $"available for the user (possibly due to refund, entitlement revocation,",
                        $"or general unavailability).");
              _appLibraryRecorderWrapper.LogGameRemovedFromLibrary(packageName);

              if (_registryWatchers.TryRemove(packageName, out var watcher))
              {
                watcher.Stop();
                _log.Debug($"Stopped registry watcher for {packageName}.");
              }

              _gameScopes.TryRemove(packageName, out _);
              updated = true;
            }
          }
          catch (Exception ex)
          {
            _log.Error(
              $"Failed to remove game {packageName} from AppLibraryModuleState or clean up",
              $"associated resources. Processing will continue for other games: {ex:full}");
          }
        }
      }

      return updated;
    }

    /// <summary>
    /// Repairs the cached state during activation, before any catalog load. Installs cut short by a
    /// restart are removed, and uninstalls cut short are rolled back to the saved installed game.
    /// Installed games whose uninstall registry value is gone count as uninstalled outside the
    /// library, and those that still have the value get a registry watcher.
    /// </summary>
    private void SanitizeCachedStateOnStartup()
    {
      var pcAppsToRevert = new List<PcApp>();
      var pcAppsToRemove = new List<PcApp>();
      var pcAppsToReinstall = new List<PcApp>();
      foreach (var pcApp in _appLibraryModuleStateObservable.GetCurrentState().PcGames.Values)
      {
        if (pcApp.UserInitiatedInstall != null)
        {
          pcAppsToRevert.Add(pcApp);
        }

        if (pcApp.UserInitiatedUninstall != null)
        {
          // The restored entry keeps only the installed game that was saved when the uninstall
          // began and drops the in-progress uninstall record.
          PcApp restoredPcApp = new()
          {
            PackageName = pcApp.PackageName,
            InstalledGame = pcApp.UserInitiatedUninstall.PcLibraryGame,
          };
          pcAppsToReinstall.Add(restoredPcApp);
        }

        if (pcApp.IsInstalled())
        {
          // An empty or missing value at the uninstall registry location means the game was
          // removed outside the library.
          if (string.IsNullOrEmpty(
                _pcGameLibraryUtil.FindRegValue(
                  pcApp.InstalledGame.GameData?.DynastyMetadata?.UninstallationDetails?.UninstallRegistryLocation)))
          {
            pcAppsToRemove.Add(pcApp);
          }
          else if (pcApp.IsInstalled())
          {
            AddRegistryWatcher(pcApp.InstalledGame.GameData);
          }
        }
      }

      if (pcAppsToRevert.Count > 0 || pcAppsToReinstall.Count > 0 || pcAppsToRemove.Count > 0)
      {
        _log.Info(
          $"Removing {pcAppsToRevert.Count} failed to install PC games and",
          $"reinstalling {pcAppsToReinstall.Count} PC games and removing",
          $"{pcAppsToRemove.Count} PC games that were uninstalled outside GPG.");
        // All three lists are applied in one mutation, in this order: remove failed installs,
        // restore interrupted uninstalls, then drop outside uninstalls. The mutation runs only
        // when at least one list is non-empty.
        _appLibraryModuleStateObservable.Mutate(state =>
        {
          foreach (var pcApp in pcAppsToRevert)
          {
            // Only installs that had not finished are reported as a host-state failure. Finished
            // ones are removed without a report.
            if (pcApp.UserInitiatedInstall.IsFinished() == false)
            {
              _appLibraryRecorderWrapper.LogInstallHostSystemStateFailure(
                HostSystemStateWrapper.Types.HostSystemState.ApplicationChange, pcApp.PackageName,
                pcApp.UserInitiatedInstall.AttemptId, pcApp.UserInitiatedInstall.Request?.DebugRequest ?? false,
                pcApp.UserInitiatedInstall.Request?.DeriveAcquisitionState());
            }

            state.PcGames.Remove(pcApp.PackageName);
          }

          foreach (var pcApp in pcAppsToReinstall)
          {
            _appLibraryRecorderWrapper.LogUninstallFailure(
              UninstallFailureReasonWrapper.Types.UninstallFailureReason.HostSystemStateFailure, pcApp.PackageName);
            AddRegistryWatcher(pcApp.InstalledGame.GameData);
            state.PcGames[pcApp.PackageName] = pcApp;
          }

          foreach (var pcApp in pcAppsToRemove)
          {
            _appLibraryRecorderWrapper.LogUninstallPcGameSideunloaded(pcApp.PackageName);
            state.PcGames.Remove(pcApp.PackageName);
            // Fire and forget.
            BackgroundOperations.Add(RecordUninstallToGdsAsync(pcApp.PackageName));
          }

          return true;
        });
      }
    }

    public Scope AsScope => this;

    /// <summary>
    /// Returns the per-package scope for a library entry, or an invalidated scope when the package
    /// is not in PcGames; being absent from the catalog only logs a warning. The scope is filled
    /// with a PcSingleLibraryAppScope only while it is pending and the entry has an installed game,
    /// so an entry still installing gets a scope that stays pending.
    /// </summary>
    public Scoped<ISingleLibraryAppController> GetAppController(string packageName)
    {
      if (!IsGameAvailable(packageName))
      {
        _log.Warn($"{packageName} is not in the list of Dynasty games when fetching controller.");
      }

      var library = _appLibraryModuleStateObservable.GetCurrentState();
      if (!library.PcGames.TryGetValue(packageName, out var pcApp))
      {
        _log.Info($"{packageName} is not in the game library.");
        return Scoped<ISingleLibraryAppController>.Invalidated;
      }

      var source = _gameScopes.GetOrAdd(packageName,
                                        _ => CreateScopedEntitySource<ISingleLibraryAppController>());
      // A scope from an earlier lifecycle cannot be reused. TryUpdate swaps it in only if no other
      // caller has already replaced it, and this call returns its own new source either way.
      if (!((Scope)source).IsValid)
      {
        _log.Warn($"Scope in life stage {source.LifeStage} for {packageName}, resetting");
        var oldSource = source;
        source = CreateScopedEntitySource<ISingleLibraryAppController>();
        _gameScopes.TryUpdate(packageName, source, oldSource);
      }

      if (source.IsPending && pcApp is { InstalledGame: { } game })
      {
        _log.Info($"Found {packageName} in library and providing scope.");
        source.TryProvide(new PcSingleLibraryAppScope(game, _appLibraryModuleStateObservable,
                                                       _appLibraryRecorderWrapper, _jobObject,
                                                       _phenotypeFlagsController,
                                                       _gdsPackageManagerController, _pcGameLibraryUtil,
                                                       _simpleExecutableProcessWrapperFactory));
      }

      return source;
    }

    /// <summary>
    /// Starts an install. It picks the exe or WPK flow, resolves the acquisition for the requesting
    /// account, records a pending entry, and cancels any running download of the same package. The
    /// download is skipped when the registry already shows the game installed. Returns false on a
    /// validation failure, or when the chosen flow fails or is cancelled.
    /// </summary>
    public async Task<bool> InstallAsync(InstallGameRequest request)
    {
      var packageName = request.PackageName;
      var attemptId = Guid.NewGuid().ToString();
      var dynastyGameInstallationFlow = DynastyGameInstallationFlow.ExeInstaller;

      // The WPK flow needs both the feature flag and a non-empty WPK download URL in the request;
      // otherwise the exe installer flow is used.
      if (_phenotypeFlagsController.Flags.DynastyDeveloperInstalledWpkFeature.EnableDeveloperInstalledWpk)
      {
        if (!string.IsNullOrEmpty(request?.DynastyMetadata?.WpkDetails?.WpkDownloadUrl))
        {
          dynastyGameInstallationFlow = DynastyGameInstallationFlow.WpkInstaller;
        }
      }

      var emailRequestingInstall =
        GetSingleEmailOrForegroundAccount(
          await _accountsModule.AccountsState.GetCurrentStateAsync(InvalidationToken));
      var host = GetAuthenticatedAccountScope(emailRequestingInstall);
      await _acquisitionResolver.ResolveGameInstallAcquisitionAsync(request, host);
      _appLibraryRecorderWrapper.LogInstallAttempt(packageName, attemptId, AttemptEventSourceWrapper.Types.AttemptEventSource.Direct, request.DebugRequest, request.DeriveAcquisitionState(), request.DeepLinkUrl, request.GameInstallReferrer,null,dynastyGameInstallationFlow);

      // A package missing from the catalog is still accepted when the request carries its own
      // metadata.
      if (!IsGameAvailable(packageName) && request.DynastyMetadata == null)
      {
        _log.Error($"{packageName} is not in the list of Dynasty games when installing and ",
                   $"current state is {CurrentStatus}.");
        await _dialogService.ShowThemedDialogAsync(new DialogModel()
        {
          Header = StringResources.LaunchGameGenericErrorTitle,
          Body = StringResources.TryAgainErrorText,
          PrimaryAction = StringResources.GenericYesButtonText,
        });
        _appLibraryRecorderWrapper.LogInstallFailure(
          FailureReasonWrapper.Types.FailureReason.GameNotAvailable, packageName, attemptId, request.DebugRequest,
          request.DeriveAcquisitionState(),request.DeepLinkUrl, request.GameInstallReferrer, null, dynastyGameInstallationFlow);
        return false;
      }

      // The pending entry overwrites any existing entry for the package, and it stays until the
      // install finishes or is reverted.
      _appLibraryModuleStateObservable.Mutate(state =>
      {
        var pcApp = new PcApp()
        {
          PackageName = request.PackageName,
          UserInitiatedInstall = new UserInitiatedInstall()
          {
            Status = UserInitiatedInstall.Types.Status.Downloading,
            Request = request,
            PcInstallSession = new PcGameInstallSession()
            {
              // If we're treating this as a pending request, we've technically begun the install attempt already,
              // and should record that.
              StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
              Pending = new PcGameInstallSession.Types.Pending()
            },
            AttemptId = attemptId
          }
        };
        state.PcGames[pcApp.PackageName] = pcApp;
        return true;
      });

      var source = new CancellationTokenSource();
      // A second install of the same package cancels the earlier attempt's download before this
      // attempt registers its own token source.
      if (_gameDownloaderCancellationDict.TryRemove(packageName, out var downloader) &&
          !downloader.CancellationTokenSource.IsCancellationRequested)
      {
        downloader.CancellationTokenSource.Cancel();
      }

      _gameDownloaderCancellationDict.TryAdd(packageName, new GameDownloaderInfo(attemptId, source));

      var installedGame = new DynastyGame()
      {
        PackageName = packageName,
        DynastyMetadata = request.DynastyMetadata,
      };
      _log.Info($"Checking installation status for PC Game {packageName}");
      // When the registry already reports the game installed and it can be added as installed, the
      // download is skipped but the post-install steps still run.
      if (CheckGameInstallStatus(installedGame) && AddToLibraryAsInstalled(installedGame))
      {
        _log.Info($"PC game '{packageName}' is already installed.",
                  $"Added to library and skipping installation.");
        _appLibraryRecorderWrapper.LogInstallIgnored(
          InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AlreadyInstalled, packageName, attemptId,
          request.DebugRequest, request.DeriveAcquisitionState(), request.DeepLinkUrl, request.GameInstallReferrer);
        await PerformPostInstallationStepsForPcGamesAsync(request, emailRequestingInstall);
        return true;
      }

      _log.Info($"PC game '{packageName}' not found as installed or failed to add to library.",
                $"Proceeding with standard installation process.");

      //only once we're sure we're going to enter installation flow to we create the directory for the apk and
      //wpk flow otherwise the installation redundantly falls back to apk flow
      var installFilesDirectory = CreateInstallFilesDirectory(packageName);
      // A null folder means the package name was rejected or the folder could not be created.
      if (installFilesDirectory == null)
      {
        return false;
      }

      var performWpkInstallFlow = dynastyGameInstallationFlow == DynastyGameInstallationFlow.WpkInstaller;
      _log.Info($"Pc Game {packageName} trying to install via {(performWpkInstallFlow ? "wpk" : "exe")} flow");

      if (performWpkInstallFlow)
      {
        return await InstallViaWpkFlowAsync(request, packageName, attemptId, installFilesDirectory, source,
                                            emailRequestingInstall);
      }

      return await InstallViaExeFlowAsync(request, packageName, attemptId, installFilesDirectory, source,
                                          emailRequestingInstall);
    }

    /// <summary>
    /// Downloads the installer exe into the staging folder and launches it. MarkInstallResult runs
    /// as soon as the download succeeds and removes the cancellation entry, so CancelInstall no
    /// longer reaches the launched installer. Cancellation is told apart from failure by the
    /// attempt's own token source, so any other exception, including an OperationCanceledException
    /// from elsewhere, counts as a download failure.
    /// </summary>
    public async Task<bool> InstallViaExeFlowAsync(InstallGameRequest request, string packageName, string attemptId,
                                                   DirectoryInfo installFilesDirectory,
                                                   CancellationTokenSource source, string emailRequestingInstall)
    {
      DynastyGameInstallationFlow dynastyGameInstallationFlow = DynastyGameInstallationFlow.ExeInstaller;

      try
      {
        // This will throw OperationCanceledException if it does not succeed.
        var installerFileInfo = await DownloadFileAsync(packageName, request.DownloadUrl, installFilesDirectory,
                                                        ".exe", source.Token);
        MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Success, dynastyGameInstallationFlow);
        _appLibraryRecorderWrapper.LogInstallPcGameDownloadSuccess(packageName, attemptId,request.DebugRequest, request.DeepLinkUrl, request.GameInstallReferrer,dynastyGameInstallationFlow);
        return await TryForegroundInstallerAsync(request, packageName, installerFileInfo,
                                                 installFilesDirectory,
                                                 attemptId, request.DebugRequest, emailRequestingInstall,dynastyGameInstallationFlow);
      }
      catch (Exception ex)
      {
        if (ex is OperationCanceledException && source.IsCancellationRequested)
        {
          _log.Info($"Pc Game {packageName} install canceled.");
          MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Canceled, dynastyGameInstallationFlow);
          _appLibraryRecorderWrapper.LogCancelPcInstallSuccess(packageName,attemptId, request.DebugRequest, acquisitionState: null,dynastyGameInstallationFlow: dynastyGameInstallationFlow);
          CleanUpInstallFiles(installFilesDirectory, packageName);
          return false;
        }

        _log.Warn($"Pc Game {packageName} install failed: {ex:full}");
        MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Failure, dynastyGameInstallationFlow);
        _appLibraryRecorderWrapper.LogInstallFailure(FailureReasonWrapper.Types.FailureReason.DownloadFailure,
                                                     packageName, attemptId, request.DebugRequest, acquisitionState: null,
                                                     request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow: dynastyGameInstallationFlow);
        CleanUpInstallFiles(installFilesDirectory, packageName);
        return false;
      }
    }

    /// <summary>
    /// Runs two guarded phases: download the .wpk, then extract it under a wpk subfolder and run
    /// the installer file it contains. Each phase deletes the staging folder on cancel or failure.
    /// Extraction failures also record a simulated crash and use the WpkReaderException's failure
    /// reason when there is one, and UnknownFailure otherwise.
    /// </summary>
    public async Task<bool> InstallViaWpkFlowAsync(InstallGameRequest request, string packageName, string attemptId,
                                                   DirectoryInfo installFilesDirectory,
                                                   CancellationTokenSource source, string emailRequestingInstall)
    {
      DynastyGameInstallationFlow dynastyGameInstallationFlow = DynastyGameInstallationFlow.WpkInstaller;
      FileInfo wpkInstallerFileInfo;
      try
      {
        // This will throw OperationCanceledException if it does not succeed.
        wpkInstallerFileInfo =
          await DownloadFileAsync(packageName, request.DynastyMetadata.WpkDetails.WpkDownloadUrl,
                                  installFilesDirectory, ".wpk",
                                  source.Token);

        _log.Info($"Pc Game {packageName} wpk successfully downloaded.");
        _appLibraryRecorderWrapper.LogInstallPcGameDownloadSuccess(packageName, attemptId, request.DebugRequest, request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow);
      }
      catch (Exception ex)
      {
        if (ex is OperationCanceledException && source.IsCancellationRequested)
        {
          _log.Info($"Pc Game {packageName} install canceled while downloading wpk.");
          MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Canceled, dynastyGameInstallationFlow);
          _appLibraryRecorderWrapper.LogCancelPcInstallSuccess(packageName, attemptId, request.DebugRequest, null, dynastyGameInstallationFlow);
          CleanUpInstallFiles(installFilesDirectory, packageName);
          return false;
        }

        _log.Warn($"Pc Game {packageName} install failed while downloading wpk: {ex:full}");
        MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Failure, dynastyGameInstallationFlow);
        _appLibraryRecorderWrapper.LogInstallFailure(FailureReasonWrapper.Types.FailureReason.DownloadFailure,
                                                     packageName, attemptId, request.DebugRequest, acquisitionState: null,
                                                     request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow: dynastyGameInstallationFlow);
        CleanUpInstallFiles(installFilesDirectory, packageName);
        return false;
      }

      try
      {
        // For example, the staging folder ...\game_installs\pkg gives ...\game_installs\pkg\wpk,
        // which stays inside the folder that CleanUpInstallFiles deletes.
        var extractDirLocation = Path.Combine(installFilesDirectory.FullName, "wpk");
        var developerInstalledWpk =
          _wpkReader.ReadAndExtractWpk(wpkInstallerFileInfo.FullName, extractDirLocation, source.Token);

        _log.Info($"Pc Game {packageName} wpk successfully extracted.");
        var installerFileInfo = developerInstalledWpk.InstallerFileInfo;

        MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Success, dynastyGameInstallationFlow);
        _appLibraryRecorderWrapper.LogInstallPcGameWpkExtractSuccess(packageName, attemptId, request.DebugRequest, dynastyGameInstallationFlow);
        return await TryForegroundInstallerAsync(request, packageName, installerFileInfo,
                                                 installFilesDirectory,
                                                 attemptId, request.DebugRequest, emailRequestingInstall,dynastyGameInstallationFlow);
      }
      catch (Exception ex)
      {
        if (ex is OperationCanceledException && source.IsCancellationRequested)
        {
          _log.Info($"Pc Game {packageName} install canceled while extracting wpk.");
          MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Canceled, dynastyGameInstallationFlow);
          _appLibraryRecorderWrapper.LogCancelPcInstallSuccess(packageName, attemptId, request.DebugRequest, null, dynastyGameInstallationFlow);
          CleanUpInstallFiles(installFilesDirectory, packageName);
          return false;
        }

        _log.Warn(
          $"Pc Game {packageName} install failed while extracting wpk: {ex:full}");
        _crashReporter.RecordSimulatedCrash("Pc Game " + packageName + " install failed while extracting wpk", ex);
        MarkInstallResult(packageName, PcGameInstallSession.Types.Finished.Types.Result.Failure, dynastyGameInstallationFlow);
        var exception = ex as WpkReaderException;
        if (exception != null)
        {
          _appLibraryRecorderWrapper.LogInstallFailure(exception.FailureReason, packageName, attemptId,
                                                       request.DebugRequest, null, request.DeepLinkUrl,
                                                       request.GameInstallReferrer,
                                                       dynastyGameInstallationFlow: dynastyGameInstallationFlow);
        }
        else
        {
          _appLibraryRecorderWrapper.LogInstallFailure(
            FailureReasonWrapper.Types.FailureReason.UnknownFailure, packageName, attemptId, request.DebugRequest,
            acquisitionState: null, request.DeepLinkUrl, request.GameInstallReferrer,
            dynastyGameInstallationFlow: dynastyGameInstallationFlow);
        }

        CleanUpInstallFiles(installFilesDirectory, packageName);
        return false;
      }
    }

    /// <summary>
    /// Returns the staging folder for a package under StagingBaseDir, creating it if needed.
    /// Returns null when the name is rejected or the folder cannot be created.
    /// </summary>
    private DirectoryInfo CreateInstallFilesDirectory(string packageName)
    {
      // Guard the path derived from the (untrusted) package name. Reject any input that could escape or pivot out of the staging directory.
      if (string.IsNullOrWhiteSpace(packageName)
          || packageName is "." or ".."
          || packageName.Contains("..")
          || packageName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
          || packageName.IndexOfAny([ '/', '\\', ':' ]) >= 0
          || Path.IsPathRooted(packageName))
      {
        _log.Warn($"AppLibrary: Invalid package name for installer folder: '{packageName}'");
        return null;
      }

      // For example, the package com.example.game resolves to
      // <LocalAppDataDir>\game_installs\com.example.game, which starts with the base and so passes
      // the check below.
      var fullPath = Path.GetFullPath(Path.Combine(StagingBaseDir, packageName));

      // Even if the string checks pass, confirm the resolved path is still nested under the expected staging base.
      if (!fullPath.StartsWith(StagingBaseDir, StringComparison.OrdinalIgnoreCase))
      {
        _log.Warn($"AppLibrary: Staging directory '{fullPath}' is not contained within staging",
                  $"base '{StagingBaseDir}'");
        return null;
      }

      var installFilesDirectory = new DirectoryInfo(fullPath);
      try
      {
        if (!_ioOperations.DirectoryExists(installFilesDirectory.FullName))
        {
          _ioOperations.CreateDirectory(installFilesDirectory.FullName);
        }

        return installFilesDirectory;
      }
      catch (Exception ex)
      {
        _log.Warn($"Unable to create installer folder: {ex}");
        return null;
      }
    }

    /// <summary>
    /// Streams the file through the downloader and mirrors its progress into the pending entry's
    /// install session. A local session object accumulates the progress, and a clone of it is
    /// written into the state, so later callbacks never change the published proto.
    /// </summary>
    private async Task<FileInfo> DownloadFileAsync(string packageName, string downloadUrl,
                                                   DirectoryInfo destinationDirectory,
                                                   string expectedExtension, CancellationToken cancellationToken)
    {
      var pcGameInstallSession = new PcGameInstallSession()
      {
        Downloading = new PcGameInstallSession.Types.Downloading(),
        StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds()
      };
      var speedCalculator = _speedCalculatorFactory.Create();

      return await _downloader.DownloadAsync(packageName, downloadUrl, destinationDirectory, expectedExtension,
                                             downloadDetails =>
                                             {
                                               var previousProgress = pcGameInstallSession.Downloading
                                                 .ProgressPercentage;
                                               var newProgress = (int)downloadDetails.ProgressPercentage;

                                               // Progress is published only when it rises by more
                                               // than one point. Starting from 10, a callback at 11
                                               // is dropped and one at 12 is published; because the
                                               // stored value moves only on accepted callbacks,
                                               // small steps add up until they cross the threshold.
                                               if (newProgress - previousProgress <= 1)
                                               {
                                                 // only update when progress changes are above 1%
                                                 return;
                                               }

                                               pcGameInstallSession.Downloading.FinishedBytes =
                                                 downloadDetails.CurrentByte;
                                               pcGameInstallSession.Downloading.ProgressPercentage = newProgress;
                                               pcGameInstallSession.Downloading.TotalBytes = downloadDetails.TotalSize;
                                               var speedResult = speedCalculator.RecordProgress(
                                                 downloadDetails.CurrentByte, downloadDetails.TotalSize);
                                               pcGameInstallSession.Downloading.DownloadProgress = new DownloadProgress()
                                               {
                                                 BytesDownloaded = downloadDetails.CurrentByte,
                                                 BytesTotal = downloadDetails.TotalSize,
                                                 EtaSeconds = speedResult.EtaSeconds,
                                                 SpeedMetrics = new DownloadSpeedMetrics()
                                                 {
                                                   LatestRecordedBytesPerSecond = speedResult.SpeedBytesPerSec
                                                 }
                                               };

                                               // Log progress every 5% as planned
                                               if (newProgress % 5 == 0)
                                               {
                                                 // Accepted values jump by at least two, so some
                                                 // multiples of five are never seen; a step from 14
                                                 // to 16, for example, logs nothing.
                                                 _log.Info($"OnDownloadProgressChanged for {packageName} at",
                                                           $"{pcGameInstallSession.Downloading.ProgressPercentage}%");
                                               }

                                               // Try to request foreground control during download at 90% progress
                                               // This gives the installer process a chance to start
                                               if (newProgress >= 90 && !_requestedForegroundDuringDownload)
                                               {
                                                 _log.Info($"Attempting to request foreground control during download");
                                                 _requestedForegroundDuringDownload = true;
                                                 _requestForegroundControl?.Invoke(IntPtr.Zero);
                                               }

                                               // Returns false when the entry is gone, for example
                                               // after a cancel removed it, so no change is
                                               // published.
                                               _appLibraryModuleStateObservable.Mutate(state =>
                                               {
                                                 if (!state.PcGames.TryGetValue(packageName, out var game))
                                                 {
                                                   return false;
                                                 }

                                                 game.UserInitiatedInstall.PcInstallSession =
                                                   pcGameInstallSession.Clone();
                                                 return true;
                                               });
                                             }, cancellationToken);
    }

    /// <summary>
    /// Launches an installed game through the session module for the foreground account. It fails
    /// early when the session module cannot be resolved yet, when the entry has no installed game,
    /// or when no executable can be found. Arguments default to empty and elevation defaults to
    /// required when the metadata leaves them out.
    /// </summary>
    public async Task<LaunchGameResult> LaunchAsync(LaunchGameRequest request)
    {
      if (!CanResolve(_pcGameSessionModule))
      {
        _log.Warn($"BSS is not at the right life stage to launch games.");
        return LaunchGameResult.BssNotStartedFailure;
      }

      var packageName = request.PackageName;
      _log.Info($"Launching {packageName} and current state is {CurrentStatus}");
      var library = _appLibraryModuleStateObservable.GetCurrentState();
      if (!library.PcGames.TryGetValue(packageName, out var pcGame) ||
          pcGame.InstalledGame == null)
      {
        return LaunchGameResult.LaunchFailure;
      }

      var verifiedGameLocation = VerifyValidGamePathExe(pcGame);
      if (verifiedGameLocation == null)
      {
        _appLibraryRecorderWrapper.LogPcGameLaunchAttemptFailure(packageName,
                                                                 LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason
                                                                    .UseInstalledPcgames, request.LaunchSource);
        return LaunchGameResult.LaunchFailure;
      }

      // The launch host comes from the foreground account, whereas installs use the single
      // onboarded account.
      var email = await GetForegroundEmailAsync();

      var host = _accountsModule.GetAccountScope(email);
      var pcGameSession = await ResolveAsync(_pcGameSessionModule);

      // Game is found, so launch the game.
      var args = verifiedGameLocation.GameData?.DynastyMetadata?.LaunchingDetails?.Arguments ?? "";
      return await pcGameSession.LaunchLegacyGameAsync(
        new IPcGameSessionModule.GameLauncherDetails(verifiedGameLocation.PlayExeLocation, args),
        verifiedGameLocation.GameData?.DynastyMetadata?.LaunchingDetails?.RequiresElevation ?? true, request, host);
    }

    /// <summary>
    /// Looks for a runnable exe in three steps. First the stored path is used if the file exists;
    /// next comes a new search with the stored launching details; last, only when the catalog's
    /// launching details differ from the stored ones, comes a search with the catalog's details,
    /// which also replaces the stored game data. Returns null when all three fail.
    /// </summary>
    private PcLibraryGame VerifyValidGamePathExe(PcApp pcApp)
    {
      var packageName = pcApp.PackageName;
      var installedGame = pcApp.InstalledGame;
      string exePath = installedGame.PlayExeLocation;

      if (_ioOperations.FileExists(exePath))
      {
        return installedGame;
      }

      DynastyGame dynastyGameWithDefaultTitle = null;
      if (TryUpdateGamePathExe(installedGame.GameData.DynastyMetadata.LaunchingDetails,
                               pcApp, out var gameWithValidPlayExeLocation))
      {
        // use the original title corresponding to the correct exe
        return gameWithValidPlayExeLocation;
      }

      // The lookup runs only when a catalog is loaded. Protobuf Equals compares the values, so
      // identical launching details skip a search that would repeat the one above.
      if ((_allDynastyGames?.TryGetValue(packageName, out dynastyGameWithDefaultTitle) ?? false) &&
          !dynastyGameWithDefaultTitle.DynastyMetadata.LaunchingDetails.Equals(
            installedGame.GameData.DynastyMetadata
               .LaunchingDetails) &&
          TryUpdateGamePathExe(dynastyGameWithDefaultTitle.DynastyMetadata.LaunchingDetails,
                               pcApp, out gameWithValidPlayExeLocation, dynastyGameWithDefaultTitle))
      {
        return gameWithValidPlayExeLocation;
      }

      return null;
    }

    /// <summary>
    /// On success, writes a clone of the entry with the new exe path into the state and returns the
    /// new installed game. When override game data is given, the clone also takes that data and
    /// gets a new registry watcher. On failure the state is untouched and the method returns the
    /// old installed game with false.
    /// </summary>
    private bool TryUpdateGamePathExe(
      LaunchingDetails launchingDetails,
      PcApp pcApp,
      out PcLibraryGame updatedGame,
      DynastyGame overrideGameData = null)
    {
      // Search based on launching details/title to see if there is a better path
      var gamePathExe = _pcGameLibraryUtil.LocateGameExeFullPath(launchingDetails);
      if (!string.IsNullOrEmpty(gamePathExe))
      {
        _log.Info($"Updating {pcApp.PackageName} exe location to {gamePathExe}");
        PcLibraryGame game = null;
        var updated = _appLibraryModuleStateObservable.Mutate(state =>
        {
          // Cloning leaves the caller's entry unchanged; only the state map receives the modified
          // copy.
          var clonedPcApp = pcApp.Clone();
          clonedPcApp.InstalledGame.PlayExeLocation = gamePathExe;
          if (overrideGameData != null)
          {
            AddRegistryWatcher(overrideGameData);
            clonedPcApp.InstalledGame.GameData = overrideGameData;
          }

          game = clonedPcApp.InstalledGame;
          state.PcGames[clonedPcApp.PackageName] = clonedPcApp;
          return true;
        });

        updatedGame = game;
        return updated;
      }

      updatedGame = pcApp.InstalledGame;
      return false;
    }

    internal bool IsGameAvailable(string packageName)
    {
      return _allDynastyGames?.ContainsKey(packageName) ?? false;
    }

    /// <summary>
    /// Ends a download or extraction phase: it drops the cancellation entry, clears the foreground
    /// flag and updates the pending entry. Canceled removes the entry outright and Failure sets the
    /// status to Failed. Success falls to the default arm and keeps the status Downloading, so the
    /// entry stays pending while the installer runs, with Finished recording the result.
    /// </summary>
    private void MarkInstallResult(string packageName,
                                   PcGameInstallSession.Types.Finished.Types.Result result,
                                   DynastyGameInstallationFlow dynastyGameInstallationFlow)
    {
      // Both the success flag and the removed value are discarded, because the entry may already
      // be gone after CancelInstall.
      var _ = _gameDownloaderCancellationDict.TryRemove(packageName, out var _);
      _requestedForegroundDuringDownload = false; // Reset for next install

      _appLibraryModuleStateObservable.Mutate(state =>
      {
        if (!state.PcGames.TryGetValue(packageName, out var userInitiatedInstallPcGame))
        {
          // A missing entry, for example after a reset during the download, is logged as a cancel
          // failure and nothing is published.
          _log.Error($"Game attempting to install not being tracked");
          _appLibraryRecorderWrapper.LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason.CancelInstallGameNotExists, packageName,
                                    dynastyGameInstallationFlow: dynastyGameInstallationFlow);
          return false;
        }

        if (result == PcGameInstallSession.Types.Finished.Types.Result.Canceled)
        {
          state.PcGames.Remove(packageName);
        }
        else
        {
          userInitiatedInstallPcGame.UserInitiatedInstall.Status =
            result switch
            {
              PcGameInstallSession.Types.Finished.Types.Result.Failure => UserInitiatedInstall.Types.Status.Failed,
              PcGameInstallSession.Types.Finished.Types.Result.Canceled => UserInitiatedInstall.Types.Status.Cancelled,
              _ => UserInitiatedInstall.Types.Status.Downloading
            };
          userInitiatedInstallPcGame.UserInitiatedInstall.PcInstallSession.Finished =
            new PcGameInstallSession.Types.Finished()
            {
              TimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
              Result = result
            };
        }

        return true;
      });
    }

    /// <summary>
    /// Runs the installer, waits for its window to come to the foreground, and returns that result;
    /// the real install outcome is decided later by InstallerProcessExitedAsync. Catalog data is
    /// preferred over the request's metadata. A start failure maps to UserCancelledInstall or
    /// ProcessStartFailure, removes the entry and deletes the staging folder.
    /// </summary>
    private async Task<bool> TryForegroundInstallerAsync(InstallGameRequest request, string packageName,
                                                         FileInfo installerFileInfo,
                                                         DirectoryInfo installFilesDirectory, string attemptId,
                                                         bool isDebugRequest,string emailRequestingInstall, DynastyGameInstallationFlow dynastyGameInstallationFlow
                                                         )
    {
      // Request display editor foreground control instead of GPG taking foreground
      _log.Info($"Attempting to request foreground control");
      _requestForegroundControl?.Invoke(IntPtr.Zero);
      DynastyGame foundGame = null;
      try
      {
        // Needs either a catalog entry or metadata in the request. With neither, the attempt ends
        // as Unexpected; an unloaded catalog makes the lookup yield null, which also counts as not
        // found.
        if (_allDynastyGames?.TryGetValue(packageName, out foundGame) != true && request.DynastyMetadata == null)
        {
          _log.Error($"{packageName} not found in the list of all Dynasty games.");
          _appLibraryRecorderWrapper.LogInstallFailure(FailureReasonWrapper.Types.FailureReason.Unexpected, packageName,
                                               attemptId, isDebugRequest, acquisitionState: null,
                                               request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow: dynastyGameInstallationFlow);
          CleanUpInstallFiles(installFilesDirectory, packageName);
          return false;
        }

        if (foundGame == null)
        {
          foundGame = new DynastyGame()
          {
            PackageName = packageName,
            DynastyMetadata = request.DynastyMetadata
          };
        }

        // A catalog entry that has no metadata takes the request's metadata.
        foundGame.DynastyMetadata ??= request.DynastyMetadata;

        if (foundGame.DynastyMetadata == null)
        {
          _log.Error($"Cannot launch installer for {packageName}: Missing metadata.");
          CleanUpInstallFiles(installFilesDirectory, packageName);
          return false;
        }

        var arguments = await GetInstallerArgsAsync(packageName, foundGame.DynastyMetadata,
                                                    _accountsModule.GetAccountScope(emailRequestingInstall), this,
                                                    _phenotypeFlagsController, _sessionTokenResolverFactory);

        // The installer runs in a child of the shared job object, and its elevation follows the
        // metadata's RequiresElevation.
        var processWrapper = _simpleExecutableProcessWrapperFactory.Create(
          installerFileInfo.FullName,
          arguments,
          _jobObject.CreateChildObject(),
          foundGame.DynastyMetadata.InstallationDetails.RequiresElevation);

        // InstallerProcessExitedAsync cancels this source. An installer that exits before its
        // window is brought forward therefore ends the wait below with OperationCanceledException,
        // and the method returns false.
        var cancellationTokenSource = new CancellationTokenSource();
        processWrapper.Exited += async (_, __) =>
          await InstallerProcessExitedAsync(request, foundGame, installerFileInfo, attemptId, installFilesDirectory,
                                            isDebugRequest, emailRequestingInstall, cancellationTokenSource, dynastyGameInstallationFlow);

        _log.Info($"Launching installer for {packageName}");
        _windowedProcessWrapperUtil.StartOrResume(processWrapper);
        try
        {
          // Passes two seconds and one minute as the wait's time spans. The result says whether
          // the window came to the foreground.
          var bringToForeground = await _windowedProcessWrapperUtil.EnsureWindowComesToForegroundAsync(
                                    processWrapper,
                                    TimeSpan.FromSeconds(2D),
                                    TimeSpan.FromMinutes(1D),
                                    cancellationTokenSource.Token);

          // If we request the installer to forward focus, we are supposed to provide the new target window handle.
          // Let Display Editor handle the foreground request since process is now running.
          _requestForegroundControl?.Invoke(processWrapper.MainWindowHandle);

          return bringToForeground;
        }
        catch (OperationCanceledException)
        {
          _log.Info($"Installer canceled prior to being brought to foreground.");
          return false;
        }
      }
      catch (Exception ex)
      {
        // For example, a Win32Exception with NativeErrorCode 1223 gives UserCancelledInstall, and
        // any other exception gives ProcessStartFailure.
        var failureReason =
          ex is Win32Exception { NativeErrorCode: Win32ErrorCancelled }
            ? FailureReasonWrapper.Types.FailureReason.UserCancelledInstall
            : FailureReasonWrapper.Types.FailureReason.ProcessStartFailure;

        _log.Warn($"{packageName} failed to install with reason {failureReason} and exception {ex:full}");

        _appLibraryRecorderWrapper.LogInstallFailure(failureReason, packageName, attemptId, isDebugRequest, acquisitionState: null,
                                                     request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow: dynastyGameInstallationFlow);

        _appLibraryModuleStateObservable.Mutate(
          state =>
          {
            return state.PcGames.Remove(packageName);
          });

        CleanUpInstallFiles(installFilesDirectory, packageName);
      }

      return false;
    }

    /// <summary>
    /// Builds the installer arguments. The result is empty unless the session-token flag is on and
    /// the metadata says the installer accepts command-line arguments, and it is also empty when no
    /// token can be obtained. Otherwise it is a single --g_session_token argument with the token in
    /// double quotes.
    /// </summary>
    internal static async Task<string> GetInstallerArgsAsync(string packageName, DynastyMetadata dynastyMetadata,
      Scoped<IAccountController> host, ScopeHostBase scopeHost, IPhenotypeFlagsController phenotypeFlagsController,
      ISessionTokenResolver.IFactory sessionTokenResolverFactory)
    {
      bool isSessionTokenPassingEnabled =
        phenotypeFlagsController.Flags.AppLibraryFeature.EnablePassingSessionToken;

      bool acceptsCommandLineArgs = dynastyMetadata?.InstallationDetails?.AcceptsCommandLineArguments ?? false;

      if (!isSessionTokenPassingEnabled || !acceptsCommandLineArgs)
      {
        return string.Empty;
      }

      _log.Info($"Session token passing enabled for {packageName} installer. Attempting to generate",
                $"session token for installer.");
      var sessionToken = await GetSessionTokenAsync(packageName, host, scopeHost, sessionTokenResolverFactory);

      if (sessionToken == "")
      {
        // Session token could not be generated for session token-passing enabled installer
        return string.Empty;
      }

      _log.Info($"Successfully generated session token for {packageName} installer.");
      return $"--g_session_token=\"{sessionToken}\"";
    }

    /// <summary>
    /// Gets a session token for the installer from a resolver hosted in scopeHost, so the
    /// resolver's lifetime ends with that scope. Every failure, whether an invalid account scope,
    /// an empty token or an exception, yields an empty string instead of throwing.
    /// </summary>
    private static async Task<string> GetSessionTokenAsync(string packageName, Scoped<IAccountController> host,
      ScopeHostBase scopeHost, ISessionTokenResolver.IFactory sessionTokenResolverFactory)
    {
      if (!host.IsValid)
      {
        _log.Warn($"Cannot generate session token for {packageName} installer: Invalid account scope.");
        return string.Empty;
      }

      try
      {
        var sessionTokenResolver = scopeHost.Host(sessionTokenResolverFactory.Create(
                                          host,
                                          packageName,
                                          SessionTokenSource.ForInstaller));

        var response = await sessionTokenResolver.GetSessionTokenAsync();

        if (string.IsNullOrEmpty(response.SessionToken))
        {
          _log.Warn($"Failed to generate session token for {packageName} installer:",
                    $"{response.LaunchGameResult}");
          return string.Empty;
        }

        return response.SessionToken;
      }
      catch (Exception e)
      {
        _log.Warn(
          $"Failed to retrieve session token for {packageName} installer: {e}");
        return string.Empty;
      }
    }

    /// <summary>
    /// Runs when the installer process exits, and the registry decides the outcome. If the game is
    /// installed, the entry becomes an installed game and the post-install steps run; otherwise the
    /// pending entry is removed as NotInRegistry. In both cases the staging folder is deleted and
    /// the foreground wait is cancelled.
    /// </summary>
    private async Task InstallerProcessExitedAsync(InstallGameRequest request,
                                                   DynastyGame installedGame,
                                                   FileInfo file,
                                                   string attemptId,
                                                   DirectoryInfo installFilesDirectory,
                                                   bool isDebugRequest,
                                                   string email,
                                                   CancellationTokenSource cancellationTokenSource,
                                                   DynastyGameInstallationFlow dynastyGameInstallationFlow)
    {
      var packageName = installedGame.PackageName;
      _log.Info($"Installer completed for {packageName}");

      if (CheckGameInstallStatus(installedGame) && AddToLibraryAsInstalled(installedGame))
      {
        await PerformPostInstallationStepsForPcGamesAsync(request, email);

        _appLibraryRecorderWrapper.LogInstallSuccess(packageName, attemptId, isDebugRequest, acquisitionState: null, request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow: dynastyGameInstallationFlow);
      }
      else
      {
        _log.Warn($"{packageName} not found in the registry, reverting the install.");
        _appLibraryRecorderWrapper.LogInstallFailure(FailureReasonWrapper.Types.FailureReason.NotInRegistry, packageName,
                                                     attemptId, isDebugRequest, acquisitionState: null, request.DeepLinkUrl, request.GameInstallReferrer, dynastyGameInstallationFlow: dynastyGameInstallationFlow);
        _appLibraryModuleStateObservable.Mutate(state =>
        {
          return state.PcGames.Remove(packageName);
        });
      }

      CleanUpInstallFiles(installFilesDirectory, packageName);
      cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Starts the install report in the background and waits while the catalog cache is cleared and
    /// fetched again for the email. It then starts the waypoint publish without awaiting it.
    /// </summary>
    private async Task PerformPostInstallationStepsForPcGamesAsync(InstallGameRequest installGameRequest, string email)
    {
      BackgroundOperations.Add(RecordInstallToGdsAsync(installGameRequest));
      await _availableDynastyGamesManager.ClearCacheAndFetchDynastyGamesAgainAsync(email);
      _pcGameWaypointPublisher.PublishInstallEventToWaypointAsync(installGameRequest.PackageName,
        _accountsModule.GetAccountScope(email));
    }

    private bool CheckGameInstallStatus(DynastyGame installedGame) => CheckGameInstallStatus(installedGame, _pcGameLibraryUtil);

    /// <summary>
    /// A game counts as installed when the value at its install registry location is non-empty. The
    /// method is static so it works with any IPcGameLibraryUtil; the instance overload passes this
    /// library's util.
    /// </summary>
    internal static bool CheckGameInstallStatus(DynastyGame installedGame, IPcGameLibraryUtil pcGameLibraryUtil)
    {
      var dynastyMetadata = installedGame.DynastyMetadata;
      var isInstalled = !string.IsNullOrEmpty(
        pcGameLibraryUtil.FindRegValue(dynastyMetadata.InstallationDetails.InstallRegistryLocation));
      if (isInstalled)
      {
        _log.Info($"Verified {installedGame.PackageName} is installed.");
      }

      return isInstalled;
    }

    /// <summary>
    /// Converts the game and stores it as installed, overwriting any pending entry, and starts its
    /// registry watcher inside the same mutation. Returns false when the exe or the title cannot be
    /// found.
    /// </summary>
    private bool AddToLibraryAsInstalled(DynastyGame installedGame)
    {
      var pcApp = ConvertDynastyGameToPcAppInstalledGameIfFound(installedGame);
      if (pcApp == null)
      {
        // This method warns.
        return false;
      }

      return _appLibraryModuleStateObservable.Mutate(state =>
      {
        AddRegistryWatcher(installedGame);
        state.PcGames[pcApp.PackageName] = pcApp;
        return true;
      });
    }

    /// <summary>
    /// Builds an installed PcApp from the registry and the disk, or returns null when the exe
    /// cannot be located or the title comes back empty. The install timestamp is the current clock
    /// time.
    /// </summary>
    private PcApp ConvertDynastyGameToPcAppInstalledGameIfFound(DynastyGame game)
    {
      var packageName = game.PackageName;
      var dynastyMetadata = game.DynastyMetadata;

      var playExeLocation = _pcGameLibraryUtil.LocateGameExeFullPath(dynastyMetadata.LaunchingDetails);
      if (string.IsNullOrEmpty(playExeLocation))
      {
        // Locate helper has logged the cause of why something was not found.
        _log.Warn($"Failed to convert {game} due to failed playExeLocation");
        return null;
      }

      // The title is read from the DisplayName value at the install registry location, with the
      // exe's file name without extension passed as the second argument.
      var title = _pcGameLibraryUtil.FindRegValue(
                    new RegistryLocation(dynastyMetadata.InstallationDetails.InstallRegistryLocation)
                      { ValueName = "DisplayName" },
                    Path.GetFileNameWithoutExtension(playExeLocation));

      if (string.IsNullOrEmpty(title))
      {
        _log.Warn($"Failed to convert {game} to PcGame due to empty title");
        return null;
      }

      return new PcApp()
      {
        PackageName = packageName,
        InstalledGame = new PcLibraryGame()
        {
          Title = title,
          InstalledTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
          GameData = game,
          PlayExeLocation = playExeLocation
        }
      };
    }

    /// <summary>
    /// Deletes the staging folder recursively, but only when its full path lies under
    /// StagingBaseDir. A null folder is ignored, and delete errors are only logged.
    /// </summary>
    private void CleanUpInstallFiles(DirectoryInfo directoryInfo, string packageName)
    {
      if (directoryInfo == null)
        return;

      try
      {
        // Defensive re-check: only delete the directory if it is rooted under the known
        // staging base. This guards against any future caller passing a mocked or otherwise
        // unrelated DirectoryInfo, matching the style guardrail used in CreateInstallFilesDirectory.
        var targetPath = Path.GetFullPath(directoryInfo.FullName);
        if (!targetPath.StartsWith(StagingBaseDir, StringComparison.OrdinalIgnoreCase))
        {
          _log.Error($"AppLibrary: Refusing to clean up directory outside staging root: '{targetPath}'",
                     $"for {packageName}");
          return;
        }

        _ioOperations.DeleteDirectory(directoryInfo.FullName, true);
      }
      catch (Exception ex)
      {
        _log.Warn($"Failed to fully clean up after install for {packageName}: {ex}");
      }
    }

    /// <summary>
    /// Cancels an active download or extraction for the package and returns true. When none is
    /// registered, including after MarkInstallResult has already ended the phase, it logs a failure
    /// and returns false.
    /// </summary>
    public bool CancelInstall(CancelInstallRequest request)
    {
      if (_gameDownloaderCancellationDict.TryRemove(request.PackageName, out var info))
      {
        info.CancellationTokenSource.Cancel();
        _appLibraryRecorderWrapper.LogCancelInstallAttemptForPcGame(request.PackageName, info.AttemptId);
        return true;
      }

      _appLibraryRecorderWrapper.LogCancelInstallAttemptForPcGame(request.PackageName, null);
      _appLibraryRecorderWrapper.LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason.CancelInstallCancelTokenNotExists, request.PackageName);
      return false;
    }

    /// <summary>
    /// Clears all data for the account. The status goes back to Unknown, PcGames is emptied and the
    /// catalog becomes an empty dictionary; running downloads are cancelled, scopes are dropped and
    /// watchers are stopped. The argument is not used, and the mutation reports a change only when
    /// games were cleared.
    /// </summary>
    public void ResetLibrary(HostSystemStateWrapper.Types.HostSystemState unused)
    {
      _log.Debug($"Reset Library started.");
      _appLibraryModuleStateObservable.Mutate(state =>
      {
        state.PcGameLibraryStatus = PcGameLibraryStatus.Unknown;
        var performedClear = state.PcGames.Count > 0;
        if (performedClear)
        {
          state.PcGames.Clear();
        }

        return performedClear;
      });
      _allDynastyGames = new Dictionary<string, DynastyGame>();
      foreach (var cancellationTokenSource in _gameDownloaderCancellationDict.Values)
      {
        if (!cancellationTokenSource.CancellationTokenSource.IsCancellationRequested)
        {
          cancellationTokenSource.CancellationTokenSource.Cancel();
        }
      }

      _gameDownloaderCancellationDict.Clear();
      _gameScopes.Clear();
      _registryWatchers.Values.ToList().ForEach(watcher => watcher.Stop());
      _registryWatchers.Clear();
      _log.Debug($"Reset Library finished.");
    }

    /// <summary>
    /// Runs three loops together while the scope is active: one for account changes, one for the
    /// periodic refresh timer, and the consumer that turns maintenance requests into catalog loads.
    /// </summary>
    protected override Task OnActiveAsync()
    {
      return Task.WhenAll(ObserveEmailChangesAsync(), SchedulePeriodicMaintenanceRequestsAsync(),
                          ObserveMaintenanceRequestsToTriggerDynastyGamesRefreshAsync());
    }

    /// <summary>
    /// Each change of the effective email resets the library, unless the previous email was empty,
    /// and then requests a NewAccount load. A change to an empty email resets the library and
    /// commits a request that the consumer ignores.
    /// </summary>
    private async Task ObserveEmailChangesAsync()
    {
      await foreach (var (previousEmail, currentEmail) in _accountsModule.AccountsState
                                                                        .AllChangesOfAsync(
                                                                           GetSingleEmailOrForegroundAccount,
                                                                           InvalidationToken))
      {
        if (!string.IsNullOrEmpty(previousEmail))
        {
          ResetLibrary(HostSystemStateWrapper.Types.HostSystemState.PcGameEmailHasChanged);
        }

        _periodicMaintenanceState.Commit(new MaintenanceRequest(currentEmail, _clock.UtcNow,
                                                                LoadDynastyGamesSource.NewAccount));
      }
    }

    /// <summary>
    /// Cancels the previous request's token before starting the next load, so a newer account or
    /// refresh replaces one that is queued or running. Requests with an empty email are skipped
    /// without cancelling anything.
    /// </summary>
    private async Task ObserveMaintenanceRequestsToTriggerDynastyGamesRefreshAsync()
    {
      var cts = new AtomicReference<CancellationTokenSource>();
      await foreach (var (_, maintenanceRequest) in _periodicMaintenanceState.AllChangesAsync(InvalidationToken))
      {
        // Ignore invalidation requests with empty email addresses
        if (string.IsNullOrEmpty(maintenanceRequest.Email))
        {
          continue;
        }

        cts.GetAndSet(new CancellationTokenSource())?.Cancel();
        TriggerDynastyGamesRefresh(maintenanceRequest.Email, maintenanceRequest.Source, cts.Value.Token);
      }
    }

    /// <summary>
    /// Each pass waits until the email changes or PcLibraryRefreshTimeSeconds elapses. With a value
    /// of 600, for example, the loop commits a CurrentAccount request every ten minutes while the
    /// email stays the same. An email change ends the wait early without a commit, because
    /// ObserveEmailChangesAsync has already posted a request.
    /// </summary>
    private async Task SchedulePeriodicMaintenanceRequestsAsync()
    {
      while (IsValid)
      {
        var email = _periodicMaintenanceState.GetCurrentState().Email;
        var refreshInterval = _phenotypeFlagsController.Flags.AppLibraryFeature.PcLibraryRefreshTimeSeconds;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(InvalidationToken);
        // The timeout source is linked to invalidation, so the scope shutting down also ends the
        // wait.
        cts.CancelAfterAsync(_delayer, TimeSpan.FromSeconds(refreshInterval));
        try
        {
          await _periodicMaintenanceState.WaitUntil(
            maintenanceRequest => maintenanceRequest.Email != email, cts.Token);
        }
        catch (OperationCanceledException) when (IsValid)
        {
          // The when filter lets a cancellation caused by invalidation leave the loop instead of
          // committing a refresh.
          _periodicMaintenanceState.Commit(
            new MaintenanceRequest(email, _clock.UtcNow, LoadDynastyGamesSource.CurrentAccount));
        }
      }
    }

    /// <summary>
    /// Returns the email of the only onboarded account, or empty when none is onboarded. With more
    /// than one, SingleOrDefault throws and the foreground account's email is used instead.
    /// </summary>
    private static string GetSingleEmailOrForegroundAccount(AccountsState accountsState)
    {
      try
      {
        return accountsState.Accounts.Values.Where(account => account.IsOnboarded).Select(account => account.Email)
                            .SingleOrDefault()
               ?? "";
      }
      catch (InvalidOperationException)
      {
        // Dev mode may currently allow multiple accounts; the event source only reports changes in the foreground account, so use that.
        return accountsState.ForegroundAccountEmail ?? "";
      }
    }

    private async Task<string> GetForegroundEmailAsync()
    {
      var accountsState = await _accountsModule.AccountsState.GetCurrentStateAsync(InvalidationToken);
      return accountsState.ForegroundAccountEmail;
    }

    /// Attempts to get a scope that can provide an effective authenticated scope of a game account with the given email address.
    /// Returns an invalid scope (not a null scope, an actual invalid scope) if the ID is not a valid game account.
    private Scoped<IAuthenticatedAccountController> GetAuthenticatedAccountScope(string email)
    {
      var controllerScope = _accountsModule.GetAccountScope(email);
      if (!controllerScope.IsValid)
      {
        return Scoped<IAuthenticatedAccountController>.Invalidated;
      }

      // Blocks until the account controller is active, then yields the authenticated scope only
      // for an account that is both onboarded and authenticated.
      return WhenActive(controllerScope).BlockingProvideFrom(controller =>
      {
        if (controller.IsOnboarded && controller.IsAuthenticated)
        {
          return controller.GetAuthenticatedScope();
        }

        return Scoped<IAuthenticatedAccountController>.Invalidated;
      });
    }

    /// <summary>
    /// Reports the install with its referrer only when the reporting flag is on. Errors are logged,
    /// so the background operation never faults.
    /// </summary>
    private async Task RecordInstallToGdsAsync(InstallGameRequest request)
    {
      if (!_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableInstallReferrerReporting)
      {
        return;
      }

      try
      {
        await _gdsPackageManagerController.RecordInstallAsync(request.PackageName,
                                                              request.GameInstallReferrer);
      }
      catch (Exception e)
      {
        _log.Warn($"Failed to record install with GDS {e}");
      }
    }

    /// <summary>
    /// Uses the same flag check and error handling as RecordInstallToGdsAsync.
    /// </summary>
    private async Task RecordUninstallToGdsAsync(string packageName)
    {
      if (!_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableInstallReferrerReporting)
        return;

      try
      {
        await _gdsPackageManagerController.RecordUninstallAsync(packageName);
      }
      catch (Exception e)
      {
        _log.Warn($"Failed to record install with GDS {e}");
      }
    }

    /// <summary>
    /// Stops every watcher when the scope ends and leaves the dictionary as it is.
    /// </summary>
    protected override void OnInvalidated()
    {
      _registryWatchers.Values.ToList().ForEach(watcher => watcher.Stop());
    }

    // This API is not supported. It is to be used for update operations, above and beyond
    // a simple uninstall/install sequence.
    public Task<bool> UpdateGameAsync(UpdateGameRequest request)
    {
      throw new NotSupportedException();
    }

    public bool IsAppInstalled(string packageName)
    {
      return _appLibraryModuleStateObservable.GetCurrentState().PcGames.TryGetValue(packageName,
        out var game) && game.IsInstalled();
    }

    /// <summary>
    /// Test helper that keeps waiting until a single pass finds both observables already idle,
    /// because processing one can post work to the other.
    /// </summary>
    public async Task ProcessAllStateChangesAsync()
    {
      bool anyProcessed;
      do
      {
        anyProcessed = false;
        anyProcessed |= await _periodicMaintenanceState.ForTests.WaitUntilIdleAsync();
        anyProcessed |= await _appLibraryModuleStateObservable.ForTests.WaitUntilIdleAsync();
      } while (anyProcessed);
    }

    List<string> IPcGameLibraryTestInterface.GetAvailableDynastyGames()
    {
      return _allDynastyGames?.Keys.ToList() ?? new List<string>();
    }

    private void SetPcGameLibraryStatus(PcGameLibraryStatus pcGameLibraryStatus)
    {
      _appLibraryModuleStateObservable.Mutate(state =>
      {
        state.PcGameLibraryStatus = pcGameLibraryStatus;
        return true;
      });
    }

    /// <summary>
    /// Pairs the attempt ID with its token source so that a cancel can be logged against the right
    /// attempt.
    /// </summary>
    private record struct GameDownloaderInfo(string AttemptId, CancellationTokenSource CancellationTokenSource);

    /// <summary>
    /// Committed to _periodicMaintenanceState. The timestamp makes any two requests for the same
    /// email unequal.
    /// </summary>
    private record struct MaintenanceRequest(
      string Email,
      DateTimeOffset Timestamp,
      LoadDynastyGamesSource Source);

    /// <summary>
    /// None only seeds the first request. NewAccount forces SettingUp and can end as Unhealthy,
    /// while CurrentAccount keeps the existing status when a load fails.
    /// </summary>
    private enum LoadDynastyGamesSource
    {
      None,
      CurrentAccount,
      NewAccount
    }

    /// <summary>
    /// Holds the shared dependencies and builds a PcGameLibrary on each call from the three values
    /// supplied per library, going through the public constructor.
    /// </summary>
    public class Factory : IGameLibraryController.IPcGameLibraryFactory
    {
      private readonly IAccountsModule _accountsModule;
      private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModule;
      private readonly IDialogService _dialogService;
      private readonly IPhenotypeModule _phenotypeModule;
      private readonly IHttpRequestManager _httpRequestManager;
      private readonly IJobObject _jobObject;
      private readonly IIoOperations _ioOperations;
      private readonly IDelayer _delayer;
      private readonly IClock _clock;
      private readonly IBattlestarEnvironment _battlestarEnvironment;
      private readonly IGdsPackageManagerController _gdsPackageManagerController;
      private readonly IAcquisitionResolver _acquisitionResolver;
      private readonly IAvailableDynastyGamesManager _availableDynastyGamesManager;
      private readonly IPcGameLibraryUtil _pcGameLibraryUtil;
      private readonly IWindowedProcessWrapperUtil _windowedProcessWrapperUtil;

      private readonly IPcGameWaypointPublisher _pcGameWaypointPublisher;
      private readonly IBssCrashReporter _crashReporter;
      private readonly ISessionTokenResolver.IFactory _sessionTokenResolverFactory;
      private readonly IDownloadSpeedCalculator.IFactory _speedCalculatorFactory;
      private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;

      public Factory(
        IAccountsModule accountsModule,
        IResolvable<IPcGameSessionModule> pcGameSessionModule,
        IDialogService dialogService,
        IPhenotypeModule phenotypeModule,
        IHttpRequestManager httpRequestManager,
        IJobObject jobObject,
        IIoOperations ioOperations,
        IDelayer delayer,
        IClock clock,
        IBattlestarEnvironment battlestarEnvironment,
        IGdsPackageManagerController gdsPackageManagerController,
        IAcquisitionResolver acquisitionResolver,
        IAvailableDynastyGamesManager availableDynastyGamesManager,
        IPcGameLibraryUtil pcGameLibraryUtil,
        IWindowedProcessWrapperUtil windowedProcessWrapperUtil,
        IPcGameWaypointPublisher pcGameWaypointPublisher,
        IBssCrashReporter crashReporter,
        ISessionTokenResolver.IFactory sessionTokenResolverFactory,
        IDownloadSpeedCalculator.IFactory speedCalculatorFactory,
        SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory)
      {
        _accountsModule = accountsModule;
        _pcGameSessionModule = pcGameSessionModule;
        _dialogService = dialogService;
        _phenotypeModule = phenotypeModule;
        _httpRequestManager = httpRequestManager;
        _jobObject = jobObject;
        _ioOperations = ioOperations;
        _delayer = delayer;
        _clock = clock;
        _battlestarEnvironment = battlestarEnvironment;
        _gdsPackageManagerController = gdsPackageManagerController;
        _acquisitionResolver = acquisitionResolver;
        _availableDynastyGamesManager = availableDynastyGamesManager;
        _pcGameLibraryUtil = pcGameLibraryUtil;
        _windowedProcessWrapperUtil = windowedProcessWrapperUtil;
        _pcGameWaypointPublisher = pcGameWaypointPublisher;
        _crashReporter = crashReporter;
        _sessionTokenResolverFactory = sessionTokenResolverFactory;
        _speedCalculatorFactory = speedCalculatorFactory;
        _simpleExecutableProcessWrapperFactory = simpleExecutableProcessWrapperFactory;
      }

      public PcGameLibrary Create(
        MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateObservable,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        Action<nint> requestForegroundControl)
      {
        return new PcGameLibrary(
          accountsModule: _accountsModule,
          pcGameSessionModule: _pcGameSessionModule,
          dialogService: _dialogService,
          phenotypeModule: _phenotypeModule,
          httpRequestManager: _httpRequestManager,
          jobObject: _jobObject,
          ioOperations: _ioOperations,
          delayer: _delayer,
          clock: _clock,
          battlestarEnvironment: _battlestarEnvironment,
          gdsPackageManagerController: _gdsPackageManagerController,
          acquisitionResolver: _acquisitionResolver,
          availableDynastyGamesManager: _availableDynastyGamesManager,
          pcGameLibraryUtil: _pcGameLibraryUtil,
          windowedProcessWrapperUtil: _windowedProcessWrapperUtil,
          pcGameWaypointPublisher: _pcGameWaypointPublisher,
          crashReporter: _crashReporter,
          sessionTokenResolverFactory: _sessionTokenResolverFactory,
          speedCalculatorFactory: _speedCalculatorFactory,
          simpleExecutableProcessWrapperFactory: _simpleExecutableProcessWrapperFactory,
          appLibraryModuleStateObservable: appLibraryModuleStateObservable,
          appLibraryRecorderWrapper: appLibraryRecorderWrapper,
          requestForegroundControl);
      }
    }
  }
}
