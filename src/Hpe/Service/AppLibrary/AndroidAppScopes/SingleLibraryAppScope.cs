/*
 * Manages one app package in one Android user's library by holding at most one child scope that
 * matches the state case of a shared SingleApp observable: installing, installed or uninstalling.
 * Each child works on a split of that observable. When a child hands control back, a return
 * callback either creates the next child (install finished leads to installed, a failed uninstall
 * leads back to installed, a healthy emulator exit restarts installed) or invalidates this scope.
 * Public requests such as launch, install, update, uninstall and cancel go to the current child by
 * checking its concrete type. Startup, emulator-shutdown and library-reset hooks retry or stop
 * in-flight work based on the saved state. Metadata handling caches images on disk and then writes
 * the resulting metadata back into the observable.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.ShellUtils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

using System;
using System.Threading.Tasks;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes
{
  /// <summary>
  /// Acts as the per-app controller. It offers itself through _scopedController only once the app
  /// has an installed state, either when an install completes or on a later ScopedController call.
  /// </summary>
  public class SingleLibraryAppScope : Scope, ISingleLibraryAppController
  {
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Passed only to the installing child's factory.
    /// </summary>
    private readonly IAppInstallationPulseMonitor _appInstallationPulseMonitor;
    /// <summary>
    /// Shared with every child factory and also used here for install, update, uninstall and
    /// metadata failure metrics.
    /// </summary>
    private readonly IAppLibraryRecorderWrapper _appLibraryRecorderWrapper;

    /// <summary>
    /// The source that offers this scope as ISingleLibraryAppController. TryProvide is called after
    /// an install returns with an app, and from ScopedController when an installed app exists but
    /// the source is inactive.
    /// </summary>
    private readonly ScopedEntitySource<ISingleLibraryAppController> _scopedController;
    /// <summary>
    /// Persisted state for this app. Its SyncRoot is the lock taken around every child swap. It is
    /// split once per child and handed back to the parent in OnInvalidatedAsync.
    /// </summary>
    private readonly MutableProtoObservable<SingleApp> _singleAppObservable;
    private readonly IIoOperations _ioOperations;

    /// <summary>
    /// Used only to download metadata images.
    /// </summary>
    private readonly IHttpRequestManager _httpRequestManager;
    /// <summary>
    /// Turns the cached app icon into the shortcut icon used at launch.
    /// </summary>
    private readonly IShortcutUtil _shortcutUtil;
    private readonly IAndroidUserController _androidUserController;
    private readonly IAsyncObservable<AndroidUsersState.Types.AndroidUser> _androidUserStateFromParent;
    private readonly IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
    private readonly IClock _clock;
    /// <summary>
    /// Derived once from the Android user token. Every icon, logo, background and cache-folder path
    /// lookup is keyed by it together with PackageName.
    /// </summary>
    private readonly AppLibraryId _appLibraryId;
    /// <summary>
    /// One factory per non-empty state case. Each Create* method below uses exactly one of them.
    /// </summary>
    private readonly IAndroidAppSubscopeFactory.IInstalledScopeFactory _installedScopeFactory;
    private readonly IAndroidAppSubscopeFactory.IInstallingScopeFactory _installingScopeFactory;
    private readonly IAndroidAppSubscopeFactory.IUninstallingScopeFactory _uninstallingScopeFactory;
    /// <summary>
    /// Used only at startup, so that a retried install waits until the emulator reports it is
    /// compatible.
    /// </summary>
    private readonly IStageManager _stageManager;
    /// <summary>
    /// Read once from the initial state and never updated. The same value is passed to the base
    /// constructor as this scope's name.
    /// </summary>
    internal string PackageName { get; }
    
    // app's acquisition state (restore purchase, buy).
    internal AppInstallDetails.Types.AcquisitionState? AcquisitionState
      => GetCurrentState().UserInitiatedInstall?.Request?.DeriveAcquisitionState();

    /// <summary>
    /// The single live child, wrapped by Adopt. It is null when the state case is None or after a
    /// child returned with no successor. Every dispatch method chooses its behaviour with a type
    /// test on _subScope?.Scope.
    /// </summary>
    private IAdopted<Scope> _subScope;

    /// <summary>
    /// Parameters marked Injected are supplied by the Factory class below, and the rest come from
    /// the caller of Factory.Create. All fields are assigned before CreateSubScope runs, because
    /// the child factories and return callbacks it wires up read PackageName, _clock,
    /// _scopedController and the injected dependencies.
    /// </summary>
    [AutoFactory(FactoryBaseType = typeof(ISingleLibraryAppController.IFactory))]
    public SingleLibraryAppScope(
      [Injected] IIoOperations ioOperations,
      [Injected] IHttpRequestManager httpRequestManager,
      [Injected] IClock clock,
      [Injected] IShortcutUtil shortcutUtil,
      [Injected] AndroidGameLibraryUtils androidGameLibraryUtils,
      [Injected] IAndroidAppSubscopeFactory.IInstalledScopeFactory installedScopeFactory,
      [Injected] IAndroidAppSubscopeFactory.IInstallingScopeFactory installingScopeFactory,
      [Injected] IAndroidAppSubscopeFactory.IUninstallingScopeFactory uninstallingScopeFactory,
      [Injected] IStageManager stageManager,
      MutableProtoObservable<SingleApp> singleAppObservable,
      IAppInstallationPulseMonitor appInstallationPulseMonitor,
      IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
      IAndroidUserController androidUserController,
      IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent,
      IPhenotypeFlagsController phenotypeFlagsController)
      : base(singleAppObservable.GetCurrentState().PackageName)
    {
      _singleAppObservable = Require.NotNull(singleAppObservable);
      _appInstallationPulseMonitor = Require.NotNull(appInstallationPulseMonitor);
      _appLibraryRecorderWrapper = Require.NotNull(appLibraryRecorderWrapper);
      _clock = Require.NotNull(clock);
      _shortcutUtil = shortcutUtil;
      _installedScopeFactory = Require.NotNull(installedScopeFactory);
      _installingScopeFactory = Require.NotNull(installingScopeFactory);
      _uninstallingScopeFactory = Require.NotNull(uninstallingScopeFactory);
      _stageManager = Require.NotNull(stageManager);

      // Same value as the base scope name, read again from the observable's current state.
      PackageName = singleAppObservable.GetCurrentState().PackageName;

      // Created before CreateSubScope, because a child's install-return callback may call
      // TryProvide on it.
      _scopedController = CreateScopedEntitySource<ISingleLibraryAppController>();
      _ioOperations = Require.NotNull(ioOperations);
      _httpRequestManager = Require.NotNull(httpRequestManager);
      _androidUserController = Require.NotNull(androidUserController);
      _androidUserStateFromParent = Require.NotNull(androidUserStateFromParent);
      _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
      _androidGameLibraryUtils = Require.NotNull(androidGameLibraryUtils);
      // Must be set before CreateSubScope. Children are built with this scope's callbacks, and the
      // image and shortcut paths those callbacks reach depend on this id.
      _appLibraryId = AppLibraryId.DangerousFromAndroidUserToken(androidUserController.Token);

      // Runs last, since it uses every field assigned above.
      CreateSubScope();
    }

    private SingleApp GetCurrentState() => _singleAppObservable.GetCurrentState();

    /// <summary>
    /// Builds the first child from whatever state was persisted, so a restarted service resumes an
    /// install, an installed app or an uninstall. Each Require.NotNull checks that the Create* call
    /// actually set _subScope.
    /// </summary>
    private void CreateSubScope()
    {
      using (Lock.On(_singleAppObservable.SyncRoot))
      {
        switch (GetCurrentState().StateCase)
        {
          // No install, installed app or uninstall is recorded, so no child is created. Launch,
          // install, update and uninstall requests then take their not-installed branches.
          case SingleApp.StateOneofCase.None:
            break;

          // Installing child with no split state. Its return callback decides whether the app
          // moves on to installed.
          case SingleApp.StateOneofCase.UserInitiatedInstall:
            CreateInstallingScope();
            Require.NotNull(_subScope);
            break;

          // No LibraryApp is passed, so the installed child is built from the observable's current
          // InstalledApp field.
          case SingleApp.StateOneofCase.InstalledApp:
            CreateInstalledScope();
            Require.NotNull(_subScope);
            break;

          // No request is passed. CreateUninstallScope then takes the installed app to restore
          // from the saved UserInitiatedUninstall.LibraryApp.
          case SingleApp.StateOneofCase.UserInitiatedUninstall:
            CreateUninstallScope();
            Require.NotNull(_subScope);
            break;
        }
      }
    }

    /// <summary>
    /// Only CreateSubScope calls this. The previous child is invalidated before the split, so two
    /// children never act on the same app at once.
    /// </summary>
    private void CreateInstallingScope()
    {
      using (Lock.On(_singleAppObservable.SyncRoot))
      {
        _subScope?.Invalidate();

        // Gives the child a view of the UserInitiatedInstall field.
        // OnUserInitiatedInstallObservableReturn runs when that child hands control back.
        var subObservable = _singleAppObservable.SplitControl(
          singleApp => singleApp.UserInitiatedInstall,
          /* splitState= */ null,
          OnUserInitiatedInstallObservableReturn);

        // Unlike the installed and uninstall factories, the installing factory also receives the
        // package name and the pulse monitor.
        var subScope = _installingScopeFactory.Create(
            PackageName,
            subObservable,
            _appInstallationPulseMonitor,
            _appLibraryRecorderWrapper, 
            _androidUserController,
            _androidUserStateFromParent,
            _phenotypeFlagsController);
        // Stored through Adopt. The dispatch methods later test the adopted scope's concrete type.
        _subScope = Adopt(subScope);
      }
    }

    /// <summary>
    /// Two outcomes when the installing child returns. With an InstalledApp, the app moves to an
    /// installed child and this scope becomes available as a controller. Otherwise the child is
    /// dropped, and this scope is invalidated unless the service is shutting down. Return contexts
    /// of any other type are ignored.
    /// </summary>
    private void OnUserInitiatedInstallObservableReturn(object splitContext, object returnContext)
    {
      if (returnContext is AndroidAppInstallingScope.ReturnContext context)
      {
        if (context.InstalledApp != null)
        {
          // Stamps the install time as Unix milliseconds from the injected clock before the app is
          // handed to the new installed child.
          context.InstalledApp.InstalledTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
          // The new LibraryApp becomes the split state of the installed child.
          // CreateInstalledScope invalidates the installing child first.
          CreateInstalledScope(context.InstalledApp);

          // First available play will end up here since we now return a libraryApp on final state.
          // When the app can be played, this is when it becomes available in our library ("installed")
          _scopedController.TryProvide(this);
        }
        else
        {
          // During a service shutdown this scope is left valid, so that the shutdown's own
          // invalidation handles it. Any other reason, such as a failure or a cancel, ends this
          // scope.
          if (context.Reason != AndroidAppInstallingScope.ReturnReason.ServiceShutdown)
          {
            // To Dispose this AndroidLibraryAppScope
            Invalidate();
          }

          // Cleared so that later dispatches see no child rather than the installing child that
          // has already returned.
          _subScope = null;
        }
      }
    }

    /// <summary>
    /// Called in four places: at construction with no app, after an install returns with a fresh
    /// LibraryApp, after a healthy emulator exit with no app, and after a failed uninstall with the
    /// saved app. Passing null lets the child use the InstalledApp already in the observable.
    /// </summary>
    private void CreateInstalledScope(LibraryApp installedApp = null)
    {
      using (Lock.On(_singleAppObservable.SyncRoot))
      {
        _subScope?.Invalidate();

        // Splits on the InstalledApp field and uses installedApp as the split state.
        // OnInstalledScopeReturn handles the hand-back.
        var subObservable = _singleAppObservable.SplitControl(
          singleApp => singleApp.InstalledApp,
          installedApp,
          OnInstalledScopeReturn);

        var subScope = _installedScopeFactory
          .Create(subObservable, _appLibraryRecorderWrapper, _androidUserController, _androidUserStateFromParent, _phenotypeFlagsController);
        _subScope = Adopt(subScope);
      }
    }

    /// <summary>
    /// First logs the reason at a level chosen by its severity, then either restarts the installed
    /// child or ends this scope. Return contexts of other types are ignored.
    /// </summary>
    private void OnInstalledScopeReturn(object splitContext, object returnContext)
    {
      if (returnContext is AndroidAppInstalledScope.ReturnContext context)
      {
        switch (context.Reason)
        {
          // Unknown and unlisted reasons log a warning, ExceptionOccurred logs an error, and the
          // remaining listed reasons log at info. ServiceShutdown has no case of its own, so it
          // falls to the default warning.
          case AndroidAppInstalledScope.ReturnReason.Unknown:
            _log.Warn($"InstalledScope returned with {context.Reason} reason");
            break;
          case AndroidAppInstalledScope.ReturnReason.AppUninstalled:
            _log.Info($"InstalledScope returned with {context.Reason} reason");
            break;
          case AndroidAppInstalledScope.ReturnReason.ExternallyInvalidated:
            _log.Info($"InstalledScope returned with {context.Reason} reason");
            break;
          case AndroidAppInstalledScope.ReturnReason.HealthyEmulatorExit:
            _log.Info($"InstalledScope returned with {context.Reason} reason");
            break;
          case AndroidAppInstalledScope.ReturnReason.ExceptionOccurred:
            _log.Error($"InstalledScope returned with {context.Reason} reason");
            break;
          default:
            _log.Warn($"InstalledScope returned with {context.Reason} reason");
            break;
        }

        // In the case it's a valid emulator shut down, we want to start the app scope as if the game is freshly
        // installed.
        // Otherwise the install attempt for the game wont be triggered
        if (_subScope?.Scope is AndroidAppInstalledScope &&
            context.Reason == AndroidAppInstalledScope.ReturnReason.HealthyEmulatorExit)
        {
          // The scope could have been invalidated externally while we processing
          // the HealthyEmulatorExit reason.
          if (IsValid && _androidUserController != null)
          {
            // Replaces the exited child with a fresh installed child built from the current
            // InstalledApp. The IsValid check above prevents this if the scope was invalidated
            // while the exit was being handled.
            CreateInstalledScope();
          }
        }
        else
        {
          // To Dispose this AndroidLibraryAppScope
          if (context.Reason != AndroidAppInstalledScope.ReturnReason.ExternallyInvalidated &&
              context.Reason != AndroidAppInstalledScope.ReturnReason.ServiceShutdown)
          {

            // Reached for AppUninstalled, Unknown, ExceptionOccurred and any unlisted reason. It
            // is also reached for HealthyEmulatorExit when the current child is no longer an
            // installed scope.
            Invalidate();
          }
        }
      }
    }

    /// <summary>
    /// Runs after the deferred wait set up in CleanUpSavedStateOnServiceStartup. It reads the state
    /// again because the install may have moved on in the meantime, and it does nothing unless the
    /// child is still the installing scope.
    /// </summary>
    private void ReattemptInstallRequestAtStartup()
    {
      var singleApp = GetCurrentState();
      if (singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
        {
          _log.Info($"Re-requesting install for {PackageName} from",
            $"{singleApp.UserInitiatedInstall.Status} status.");
          // The install is restarted without awaiting it, and the attempt is tagged as an external
          // request.
          androidAppInstallingScope.StartInstallRequestNoAwait(AttemptEventSourceWrapper.Types.AttemptEventSource.ExternalRequest, true);
        }
      }
    }

    /// <summary>
    /// Startup recovery. The checks run in a fixed order and the first one that matches both state
    /// and child type returns. If the state matches but the child type does not, the method falls
    /// through to the later checks. Pending installs are retried later, and an interrupted update
    /// is stopped. A cancel or an uninstall is stopped and also ends this scope, and a finished
    /// uninstall ends both the child and this scope.
    /// </summary>
    internal void CleanUpSavedStateOnServiceStartup()
    {
      var singleApp = GetCurrentState();

      if (singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() ?? false)
      {
        // In case there are other scopes on the same CloudLabUser, cloud stage will have been ready by the time this
        // method is called.
        WhenActive()
          .After(_stageManager.WaitUntilEmulatorCompatibleAsync)
          .BlockingCall(ReattemptInstallRequestAtStartup);  
        return;
      }

      if (singleApp.InstalledApp?.IsUpdateRequestedOrUpdating() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstalledScope androidAppInstalledScope)
        {
          _log.Info($"Unfinished update for {PackageName} detected, terminating.");
          // The update is stopped but the installed child is kept, so the app stays in the
          // library.
          androidAppInstalledScope.TerminateInFlightUpdateDueToEmulatorShutDown();
          return;
        }
      }

      if (singleApp.UserInitiatedInstall?.IsCanceling() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
        {
          _log.Info($"Unfinished cancel for {PackageName} detected, terminating.");
          androidAppInstallingScope.TerminateInFlightCancelDueToEmulatorShutDown();
          // A cancel leaves nothing installed, so this scope ends once the child has recorded the
          // interrupted cancel.
          Invalidate();
          return;
        }
      }

      if (singleApp.UserInitiatedUninstall?.IsUninstallingOrRequested() ?? false)
      {
        if (_subScope?.Scope is AndroidAppUninstallScope androidAppUninstallScope)
        {
          _log.Info($"Unfinished uninstall for {PackageName} detected, terminating.");
          // Not passing in a stopping reason since this happens at start up, before the metrics observer is created.
          // Metrics events may not be logged because of that.
          androidAppUninstallScope.TerminateInFlightUninstallDueToEmulatorShutDown();
          Invalidate();
          return;
        }
      }

      if (singleApp.UserInitiatedUninstall?.IsFinished() ?? false)
      {
        // Only use the finished reason when the uninstall already completes. That means maybe the PM is still
        // uninstalling, but we assume the worst and let the future sync to capture the final state.
        _log.Info($"Uninstall for {PackageName} has already completed.");
        // The child is invalidated before this scope, so this scope's invalidation does not wait
        // on a child still tracking the finished uninstall.
        _subScope?.Invalidate();
        Invalidate();
      }
    }

    /// <summary>
    /// Returns the source in every case. It offers this scope only while an installed app exists
    /// and the source is inactive, which also restores the controller after a reset.
    /// </summary>
    internal ScopedEntitySource<ISingleLibraryAppController> ScopedController()
    {
      // Hypervisor reboot can reset the scope; so the controller refreshing is needed.
      // |!controllerSource.IsActive| ensures we don't provide that at App_install scope, which we don't want.
      var currentState = GetCurrentState();
      if (currentState.InstalledApp != null && !_scopedController.IsActive)
      {
        _scopedController.TryProvide(this);
      }

      return _scopedController;
    }

    /// <summary>
    /// For example, a user-requested update returns true. An installed app with IsSystemApp false
    /// also returns true. A system app with no user request returns false. When InstalledApp is
    /// null, both operands are false, so the result is false.
    /// </summary>
    private bool ShouldLogUpdateEvent()
    {
      var singleApp = GetCurrentState();
      // Log all events when a game is requested to update. Otherwise, only log events for non-system apps.
      // Reboot triggered updates for pre-installed games are also logged.
      return (singleApp.InstalledApp?.HasUpdateRequestedByUser() ?? false) ||
        singleApp.InstalledApp?.IsSystemApp == false;
    }

    /// <summary>
    /// Launch an Android application.
    /// </summary>
    public Task<bool> LaunchAsync(LaunchGameRequest request, bool forceLaunch)
    {
      // Holds the same lock as the Create* methods, so the child cannot be swapped between the
      // type test and the call.
      using (Lock.On(_singleAppObservable.SyncRoot))
      {
        if (_subScope?.Scope is AndroidAppInstalledScope scope)
        {
          // Adds the title from the current state and the shortcut icon path, which comes from the
          // package name and library id. The shortcut icon file is built in
          // ParseResponseGameMetadataAsync.
          return scope.LaunchAsync(request, GetCurrentState().GetTitle(),
            _androidGameLibraryUtils.GetShortcutIconFilePath(PackageName, _appLibraryId), forceLaunch);
        }
        else
        {
          _log.Info($"Invalid launch request specified: {request.PackageName} not installed");
          // Completes with false instead of throwing when no installed child exists, for example
          // while the app is installing or uninstalling.
          return Task.FromResult(false);
        }
      }
    }

    // Request package install, returns installation state.
    // Check installstate on other response.
    public async Task<bool> SendInstallRequestAsync(InstallGameRequest request, AttemptEventSourceWrapper.Types.AttemptEventSource attemptSource)
    {
      // A null request is rejected with false before any state is examined.
      if (request == null)
      {
        _log.Warn($"Install request received for {PackageName}, but request parameter is null");
        return false;
      }

      // Only an installing child accepts the request. In any other state,
      // LogInstallAttemptIgnoredWithUnexpectedState records the ignore and may then throw, for
      // example when the state is None or the install has failed or been canceled.
      if (_subScope?.Scope is AndroidAppInstallingScope installingScope)
      {
        return await installingScope.InstallAsync(request, attemptSource);
      }
      else
      {
        LogInstallAttemptIgnoredWithUnexpectedState(request);
        return false;
      }
    }

    /// <summary>
    /// Emulator is telling us it will stop in short order. Actions performed here should be quick.
    /// This is the last opportunity to do any last stage things before the emulator stops.
    /// </summary>
    internal void OnEmulatorShutdown(EmulatorStoppingReason stoppingReason)
    {
      // After invalidation the child may already be gone, so a shutdown notice is ignored.
      if (!IsValid)
      {
        return;
      }

      // Uses the same precedence as startup cleanup, but nothing here invalidates this scope. Only
      // the install and uninstall branches pass stoppingReason on to the child.
      var singleApp = GetCurrentState();
      if (singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
        {
          // No awaiting for the install to finish. If it doesn't finish now
          // then when service restarts it will set the state for a future install request back to IN_PROGRESS.
          _log.Info($"Mark in progress install as needing a retry for {PackageName}.");
          // The termination is not awaited, which keeps this shutdown hook short. The saved state
          // is left for the next startup to retry.
          androidAppInstallingScope.TerminateInFlightInstallDueToEmulatorShutDown(stoppingReason);
          return;
        }
      }

      if (singleApp.InstalledApp?.IsUpdateRequestedOrUpdating() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstalledScope androidAppInstalledScope)
        {
          _log.Info($"Terminating in flight game update for {PackageName}.");
          // Stops the update only. The installed child remains, so the app stays launchable after
          // restart.
          androidAppInstalledScope.TerminateInFlightUpdateDueToEmulatorShutDown();
          return;
        }
      }

      if (singleApp.UserInitiatedInstall?.IsCanceling() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
        {
          _log.Info($"Terminating in flight install canceling for {PackageName}.");
          // The cancel is stopped but this scope stays valid, unlike the startup path, which also
          // invalidates.
          androidAppInstallingScope.TerminateInFlightCancelDueToEmulatorShutDown();
          return;
        }
      }

      if (singleApp.UserInitiatedUninstall?.IsUninstallingOrRequested() ?? false)
      {
        if (_subScope?.Scope is AndroidAppUninstallScope androidAppUninstallScope)
        {
          _log.Info($"Terminating in flight uninstall for {PackageName}.");
          androidAppUninstallScope.TerminateInFlightUninstallDueToEmulatorShutDown(stoppingReason);
        }
      }
    }

    // Request package update, returns state
    public async Task<bool> SendUpdateRequestAsync(UpdateGameRequest request)
    {
      // With no installed child, the manual attempt and its ignore are both recorded. A null
      // status makes LogIgnoredGameUpdate report PackageNotInstalled. Both records go through
      // LogUpdateEvent, so they are gated by ShouldLogUpdateEvent.
      if (!(_subScope?.Scope is AndroidAppInstalledScope scope))
      {
        LogUpdateEvent(BattlestarEventCode.GameUpdateAttemptManual,
          self => self.LogManualGameUpdateAttempt(PackageName));

        LogIgnoredGameUpdate(PackageName, null);
        return false;
      }

      // Passes the title from the current state along with the request.
      return await scope.SendUpdateRequestAsync(request, GetCurrentState().GetTitle());
    }

    /// <summary>
    /// Precondition: the reason is not LaunchTerminated. An in-flight install or update child gets
    /// the reason for its own metrics. This scope is then invalidated whichever branch was taken.
    /// </summary>
    internal void OnLibraryReset(HostSystemStateWrapper.Types.HostSystemState reason)
    {
      var singleApp = GetCurrentState();
      // Do not want to log LAUNCH_TERMINATED since it is not a failure that initiated the library reset.
      // Library can be reset through the service UI menu icon too.
      Require.False(reason == HostSystemStateWrapper.Types.HostSystemState.LaunchTerminated);

      if ((singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() ?? false) &&
          _subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
      {
        androidAppInstallingScope.OnLibraryReset(reason);
      }
      else if ((singleApp.InstalledApp?.IsUpdateRequestedOrUpdating() ?? false) &&
               _subScope?.Scope is AndroidAppInstalledScope androidAppInstalledScope)
      {
        androidAppInstalledScope.LogUpdateHostSystemStateFailure(reason);
      }

      Invalidate();
    }

    /// <summary>
    /// A null status means no installed child exists. A non-null status maps UnknownStatus,
    /// UpdateRequested and UpdateInProgress to matching ignore reasons. Any other status records
    /// and logs nothing.
    /// </summary>
    private void LogIgnoredGameUpdate(string packageName, UpdateState.Types.UpdateStatus? updateStatus)
    {
      if (!updateStatus.HasValue)
      {
        LogUpdateEvent(BattlestarEventCode.GameUpdateManualIgnored, 
          self => self.LogManualGameUpdateIgnored(UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.PackageNotInstalled, packageName));
        _log.Warn($"Request to update package ({packageName}) is ignored as is not installed or its",$"scope has been invalidated.");
      }
      else
      {
        switch (updateStatus.Value)
        {
          case UpdateState.Types.UpdateStatus.UnknownStatus:
            LogUpdateEvent(BattlestarEventCode.GameUpdateManualIgnored, 
              self => self.LogManualGameUpdateIgnored(UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.UnknownStatus, packageName));
            _log.Info($"Package {packageName} already has unknown update status. Manual update Ignored.");
            break;
          case UpdateState.Types.UpdateStatus.UpdateRequested:
            LogUpdateEvent(BattlestarEventCode.GameUpdateManualIgnored, 
              self => self.LogManualGameUpdateIgnored(UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.UpdateRequested, packageName));
            _log.Info($"Package {packageName} already has update requested. Manual update Ignored.");
            break;
          case UpdateState.Types.UpdateStatus.UpdateInProgress:
            LogUpdateEvent(BattlestarEventCode.GameUpdateManualIgnored, 
              self => self.LogManualGameUpdateIgnored(UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.UpdateInProgress, packageName));
            _log.Info($"Package {packageName} is already updating. Manual update Ignored.");
            break;
        }
      }
    }

    /// <summary>
    /// Throws when the request is null or names a different package. Outside the installed state it
    /// reports success, treating the app as already uninstalled. Otherwise it swaps in an uninstall
    /// child and returns that child's task.
    /// </summary>
    public Task<bool> UninstallAsync(UninstallGameRequest request)
    {
      using (Lock.On(_singleAppObservable.SyncRoot))
      {
        if (PackageName != request?.PackageName)
        {
          throw new Exception($"{nameof(SingleLibraryAppScope)}: UninstallAsync {request?.PackageName} does not match expected {PackageName}");
        }

        if (!(_subScope?.Scope is AndroidAppInstalledScope))
        {
          // Records the ignore and completes with true, so callers do not treat a repeated
          // uninstall as a failure.
          _appLibraryRecorderWrapper.LogUninstallIgnored(PackageName);
          TraceWithPrefix("package is already uninstalled");
          return Task.FromResult(true);
        }

        // Carries the current InstalledApp so the app can be restored if the uninstall fails. The
        // status starts at UninstallRequested.
        var userInitiatedUninstall = new UserInitiatedUninstall
        {
          Request = request,
          LibraryApp = GetCurrentState().InstalledApp,
          Status = UserInitiatedUninstall.Types.Status.UninstallRequested
        };

        CreateUninstallScope(userInitiatedUninstall);
        if (_subScope?.Scope is AndroidAppUninstallScope scope)
        {
          return scope.UninstallAsync();
        }
        // Reached only if the new child is not an uninstall scope.
        return Task.FromResult(false);
      }
    }

    /// <summary>
    /// The installed app is captured before the swap, so the return callback can restore an
    /// installed child if the uninstall does not succeed. With no request, as at construction, the
    /// app comes from the saved UserInitiatedUninstall.LibraryApp.
    /// </summary>
    private void CreateUninstallScope(UserInitiatedUninstall userInitiatedUninstall = null)
    {
      using (Lock.On(_singleAppObservable.SyncRoot))
      {
        // `createUninstallScope` can be triggered when the single app state is changed (i.e.
        // sent a uninstall request). Since the InstallScope would also monitoring the
        // single app state to trigger an install attempt, need to ensure the former scope
        // such as installation scope is invalidated to prevent the `obsolete` app action.
        var installedApp = userInitiatedUninstall?.LibraryApp ?? GetCurrentState().UserInitiatedUninstall.LibraryApp;
        // _subScope is cleared before the old child is invalidated, so nothing dispatches to a
        // child that is being torn down while the new one is created.
        var oldSubScope = _subScope;
        _subScope = null;
        oldSubScope?.Invalidate();

        // The split context is discarded. Only the captured installedApp and the child's return
        // context reach the callback.
        var subObservable = _singleAppObservable.SplitControl(
          singleApp => singleApp.UserInitiatedUninstall,
          userInitiatedUninstall,
          (_, returnContext) => OnUserInitiatedUninstallObservableReturn(installedApp, returnContext));

      // Still inside the lock, so the new child is adopted before any other swap can run.
      var subScope = _uninstallingScopeFactory
        .Create(subObservable, _appLibraryRecorderWrapper, _androidUserController, _androidUserStateFromParent, _phenotypeFlagsController);
      _subScope = Adopt(subScope);
      }
    }

    /// <summary>
    /// A successful uninstall ends this scope. Any other outcome, including an unexpected context
    /// type, rebuilds the installed child from the app saved when the uninstall began.
    /// </summary>
    private void OnUserInitiatedUninstallObservableReturn(LibraryApp installedApp, object returnContext)
    {
      _subScope = null;
      if (returnContext is AndroidAppUninstallScope.ReturnContext context &&
        context.Reason == AndroidAppUninstallScope.ReturnReason.UninstallSuccessful)
      {
        // Get out of this scope no more need of maintaining it.
        Invalidate();
      }
      else
      {
        // Revert back to active game scope
        CreateInstalledScope(installedApp);
      }
    }

    /// <summary>
    /// Null-safe: with no installed app, IsSystemApp != true evaluates to true, so metadata is
    /// fetched. It is skipped only for a known system app.
    /// </summary>
    internal bool ShouldFetchMetadata() =>
      GetCurrentState().InstalledApp?.IsSystemApp != true;

    /// <summary>
    /// Images are downloaded before the observable is locked for mutation, so network time is not
    /// spent inside Mutate. A null metadata object or a system app returns without change.
    /// </summary>
    internal async Task ProcessMetadataAsync(Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata metadata)
    {
      if (!ShouldFetchMetadata() || metadata == null)
      {
        return;
      }

      var gameMetadata = await ParseResponseGameMetadataAsync(metadata);

      using (_singleAppObservable.Mutate(out var currentState))
      {
        // Returns inside the using block without assigning, so equal metadata is not written
        // again.
        if (gameMetadata.Equals(currentState.GameMetadata))
        {
          return;
        }

        currentState.GameMetadata = gameMetadata;
      }
    }

    /// <summary>
    /// Each step that can fail records its own failure reason and returns false. The steps are: a
    /// missing URL, creating the cache folder, the download, and the file write. Example: url "u"
    /// with the default option requests "u=rp-s1920".
    /// </summary>
    private async Task<bool> TryCacheImageAsync(string url, string oldUrl, string filePath, string packageName,
      string imageLogName, GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason missingUrlFailReason, string imageOption = "rp-s1920")
    {
      // Need the 'url' scrubbed. otherwise the requests will fail. 
      // But need to keep the option specifier to get a good quality version.  

      if (string.IsNullOrEmpty(url))
      {
        _log.Warn($"Game metadata for {packageName} missing {imageLogName} URL");
        _appLibraryRecorderWrapper.LogGameMetadataFetchFailure(missingUrlFailReason,
          packageName);
        return false;
      }

      // Done, image already cached
      if (url == oldUrl && _ioOperations.FileExists(filePath))
      {
        // A cache hit needs both an unchanged URL and an existing file. A changed URL forces a new
        // download even when a file is already there.
        return true;
      }

      byte[] imageContent;
      try
      {
        // The folder depends only on the library id, so every app of that user shares it. It is
        // created on first use.
        var cacheFolder = _androidGameLibraryUtils.GetAppImagesCachePath(_appLibraryId);
        if (!_ioOperations.DirectoryExists(cacheFolder))
        {
          _ioOperations.CreateDirectory(cacheFolder);
        }
      }
      catch (Exception e)
      {
        _log.Warn($"Unable to create image cache folder: {e}");

        _appLibraryRecorderWrapper.LogGameMetadataFetchFailure(
          GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.ImageCacheFolderError,
          packageName);

        return false;
      }

      try
      {
        // The whole response body is read into memory before anything is written to disk.
        imageContent = await _httpRequestManager.SendGetAsync(url + "=" + imageOption,
          response => response.Content.ReadAsByteArrayAsync());
      }
      catch (Exception e)
      {
        _log.Warn($"Unable to download {imageLogName} {url}: {e}");

        _appLibraryRecorderWrapper.LogGameMetadataFetchFailure(
          GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.ImageDownloadFailed,
          packageName);

        return false;
      }

      try
      {
        // The image file is written only after a full download succeeds.
        using (var fileStream = _ioOperations.CreateFile(filePath))
        {
          await fileStream.WriteAsync(imageContent, 0, imageContent.Length);
          return true;
        }
      }
      catch (Exception e)
      {
        _log.Warn($"Unable to cache {imageLogName} {url}: {e}");

        _appLibraryRecorderWrapper.LogGameMetadataFetchFailure(
          GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.ImagesCachingFailed,
          packageName);

        return false;
      }
    }

    /// <summary>
    /// The three downloads start without awaiting, so they run together, and are then awaited one
    /// by one. The title is always copied. Each image URL is kept only if its file is cached. If
    /// caching fails, that image is left unset, so the next call compares against an empty old URL
    /// and downloads again.
    /// </summary>
    private async Task<GameMetadata> ParseResponseGameMetadataAsync(Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata responseGameMetadata)
    {
      var appIconFilePath =
           _androidGameLibraryUtils.GetAppIconFilePath(PackageName, _appLibraryId);
      var logoFilePath =
        _androidGameLibraryUtils.GetLogoFilePath(PackageName, _appLibraryId);
      var backgroundImageFilePath =
        _androidGameLibraryUtils.GetBackgroundImageFilePath(PackageName, _appLibraryId);
      var shortcutIconFilePath = _androidGameLibraryUtils.GetShortcutIconFilePath(PackageName, _appLibraryId);

      var currentState = GetCurrentState();
      // Old URLs come from the currently stored metadata, which lets TryCacheImageAsync skip
      // downloads that have not changed.
      var cacheBackgroundImage = TryCacheImageAsync(
        responseGameMetadata.BackgroundImage?.Url,
        currentState.GameMetadata?.BackgroundImage?.Url, backgroundImageFilePath,
        PackageName,
        "background image",
        GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.BackgroundImageUrlMissing);
      // The app icon uses its own option string instead of the default one.
      var cacheAppIcon = TryCacheImageAsync(
        responseGameMetadata.AppIcon?.Url,
        currentState.GameMetadata?.AppIcon?.Url,
        appIconFilePath,
        PackageName,
        "app icon",
        GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.AppIconUrlMissing, "rp-s1920-br16");
      var cacheLogo = TryCacheImageAsync(
        responseGameMetadata.Logo?.Url,
        currentState.GameMetadata?.Logo?.Url,
        logoFilePath,
        PackageName,
        "logo",
        GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.LogoUrlMissing);

      var gameMetadata = new GameMetadata
      {
        Title = responseGameMetadata.Title
      };

      if (await cacheBackgroundImage)
      {
        gameMetadata.BackgroundImage = new ImageData
        {
          Url = responseGameMetadata.BackgroundImage.Url
        };
      }

      if (await cacheAppIcon)
      {
        gameMetadata.AppIcon = new ImageData
        {
          Url = responseGameMetadata.AppIcon.Url
        };
        // Rebuilt from the app icon file whenever caching reports success, including cache hits.
        // LaunchAsync later reads this path.
        await _shortcutUtil.CreateIconFromImageAsync(appIconFilePath, shortcutIconFilePath);
      }

      if (await cacheLogo)
      {
        gameMetadata.Logo = new ImageData
        {
          Url = responseGameMetadata.Logo.Url
        };
      }

      return gameMetadata;
    }

    /// <summary>
    /// Does nothing unless the current child is the installing scope.
    /// </summary>
    public void CancelInstall(CancelInstallRequest request)
    {
      if (_subScope?.Scope is AndroidAppInstallingScope installingScope)
      {
        installingScope.CancelInstall(request);
      }
    }

    /// <summary>
    /// Holds the injected dependencies and combines them with each app's state and collaborators in
    /// the order the constructor expects.
    /// </summary>
    public class Factory : ISingleLibraryAppController.IFactory
    {
      private readonly IIoOperations _ioOperations;
      private readonly IHttpRequestManager _httpRequestManager;
      private readonly IClock _clock;
      private readonly IShortcutUtil _shortcutUtil;
      private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
      private readonly IAndroidAppSubscopeFactory.IInstalledScopeFactory _installedScopeFactory;
      private readonly IAndroidAppSubscopeFactory.IInstallingScopeFactory _installingScopeFactory;
      private readonly IAndroidAppSubscopeFactory.IUninstallingScopeFactory _uninstallingScopeFactory;
      private readonly IStageManager _stageManager;

      public Factory(
        IIoOperations ioOperations,
        IHttpRequestManager httpRequestManager,
        IClock clock,
        IShortcutUtil shortcutUtil,
        AndroidGameLibraryUtils androidGameLibraryUtils,
        IAndroidAppSubscopeFactory.IInstalledScopeFactory installedScopeFactory,
        IAndroidAppSubscopeFactory.IInstallingScopeFactory installingScopeFactory,
        IAndroidAppSubscopeFactory.IUninstallingScopeFactory uninstallingScopeFactory,
        IStageManager stageManager)
      {
        _ioOperations = ioOperations;
        _httpRequestManager = httpRequestManager;
        _clock = clock;
        _shortcutUtil = shortcutUtil;
        _androidGameLibraryUtils = androidGameLibraryUtils;
        _installedScopeFactory = installedScopeFactory;
        _installingScopeFactory = installingScopeFactory;
        _uninstallingScopeFactory = uninstallingScopeFactory;
        _stageManager = stageManager;
      }

      public SingleLibraryAppScope Create(
       MutableProtoObservable<SingleApp> singleAppObservable,
        IAppInstallationPulseMonitor appInstallationPulseMonitor,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        IAndroidUserController androidUserController,
        IAsyncObservable<AndroidUsersState.Types.AndroidUser> androidUserStateFromParent,
        IPhenotypeFlagsController phenotypeFlagsController)
      {
        // Argument order must match the constructor: injected services first, then the per-app
        // values.
        return new SingleLibraryAppScope(_ioOperations, _httpRequestManager, 
          _clock, _shortcutUtil, _androidGameLibraryUtils, _installedScopeFactory, _installingScopeFactory, _uninstallingScopeFactory, _stageManager,
          singleAppObservable, appInstallationPulseMonitor, appLibraryRecorderWrapper, 
          androidUserController, androidUserStateFromParent, phenotypeFlagsController);
      }
    }

    /// <summary>
    /// The child's invalidation is awaited before the observable goes back to the parent, because
    /// the child works on a split of it. A shutdown returns every mutation, and any other cause
    /// returns the observable only if nothing was modified.
    /// </summary>
    protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
    {
      // When the service need to shutdown, we do different operation 
      var returnMode = ReturnControlMode.ReturnIfNothingModified;
      if (null != _subScope)
      {
        await _subScope.Scope.WaitForInvalidationAsync();
      }

      // Only an AppShutdownReason switches the return mode.
      if (FindInvalidationReason() is AppShutdownReason)
      {
        returnMode = ReturnControlMode.ReturnMutationsUnconditionally;
        _log.Info("Service is shutting down");
      }

      _log.Info($"OnInvalidated for {PackageName} with return mode {returnMode}");
      _singleAppObservable.ReturnControlToParent(returnMode);
    }

    // This function should only be called when an install session may be interrupted
    // (for example emulator restart or service restart)
    internal void ReattemptInFlightInstallAttemptsIfNeeded(AttemptEventSourceWrapper.Types.AttemptEventSource source)
    {
      // Restarts an install only if this scope is valid, the install is requested or in progress,
      // NeedsRetry is set, and the child is the installing scope. The caller's source is passed
      // through unchanged.
      var singleApp = GetCurrentState();

      // avoid making the OnInstallFlowInterrupted when the Install Scope is getting invalidated on the first hand
      // due to external cause or destroying the library.
      if (!IsValid)
      {
        return;
      }

      if (singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() ?? false)
      {
        if (singleApp.UserInitiatedInstall?.NeedsRetry ?? false)
        {
          if (_subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
          {
            androidAppInstallingScope.StartInstallRequestNoAwait(source);
          }
        }
      }
    }

    /// <summary>
    /// Checks if any stage needs timing out.
    /// </summary>
    /// <returns>true if there was a timed out stage</returns>
    internal bool ProcessTimeout()
    {
      // Only an in-flight installing child is asked about timeouts. Every other state reports no
      // timeout.
      var singleApp = GetCurrentState();
      if (singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() ?? false)
      {
        if (_subScope?.Scope is AndroidAppInstallingScope androidAppInstallingScope)
        {
          return androidAppInstallingScope.ProcessTimeout();
        }
      }
      return false;
    }

    #region helpers

    /// <summary>
    /// Success throws, since success is not a failure. Failed is refined by the install queue
    /// status, other results map directly, and unlisted values give UnknownError. Example: Failed
    /// with InstallationRepairFailed gives InstallationError.
    /// </summary>
    internal static FailureReasonWrapper.Types.FailureReason MapFailureReason(AndroidInstallSession session)
    {
      switch (session.Finished.Result)
      {
        case AndroidInstallSession.Types.Finished.Types.Result.Success:
          throw new Exception("A completed result should never map to a failure.");

        case AndroidInstallSession.Types.Finished.Types.Result.Failed:
          // For a Failed result, the queue status is what distinguishes a cancel, a pending state
          // or an unsupported device.
          switch (session.InstallQueueStatus)
          {
            case AndroidInstallSession.Types.InstallQueueStatus.InstallCancelled:
              return FailureReasonWrapper.Types.FailureReason.InstallCancelled;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallCancellationFailed:
              return FailureReasonWrapper.Types.FailureReason.InstallCancellationFailed;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationPending:
              return FailureReasonWrapper.Types.FailureReason.InstallationPending;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationPendingExecutingDelayedAction:
              return FailureReasonWrapper.Types.FailureReason.InstallationPendingExecutingDelayedAction;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationPendingRepair:
              return FailureReasonWrapper.Types.FailureReason.InstallationPendingRepair;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationPendingRetry:
              return FailureReasonWrapper.Types.FailureReason.InstallationPendingRetry;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationPendingVerifyingContent:
              return FailureReasonWrapper.Types.FailureReason.InstallationPendingVerifyingContent;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationRepairFailed:
              // Mapped to the general InstallationError, not to a reason with the same name.
              return FailureReasonWrapper.Types.FailureReason.InstallationError;
            case AndroidInstallSession.Types.InstallQueueStatus.InstallationRetryFailed:
              return FailureReasonWrapper.Types.FailureReason.InstallationRetryFailed;
            case AndroidInstallSession.Types.InstallQueueStatus.NotOkForMeteredDownload:
              return FailureReasonWrapper.Types.FailureReason.NotOkForMeteredDownload;
            case AndroidInstallSession.Types.InstallQueueStatus.Unknown:
              return FailureReasonWrapper.Types.FailureReason.UnknownError;
            case AndroidInstallSession.Types.InstallQueueStatus.UnsupportedNetwork:
              return FailureReasonWrapper.Types.FailureReason.UnsupportedNetwork;
            case AndroidInstallSession.Types.InstallQueueStatus.UnsupportedPlatformVersion:
              return FailureReasonWrapper.Types.FailureReason.UnsupportedPlatformVersion;
            case AndroidInstallSession.Types.InstallQueueStatus.UnsupportedScreenSize:
              // The screen-size status maps to IncompatibleScreenSize.
              return FailureReasonWrapper.Types.FailureReason.IncompatibleScreenSize;
            case AndroidInstallSession.Types.InstallQueueStatus.UserCanceled:
              return FailureReasonWrapper.Types.FailureReason.UserCanceled;
            case AndroidInstallSession.Types.InstallQueueStatus.HypervisorConstraintsFailure:
              return FailureReasonWrapper.Types.FailureReason.HypervisorConstraintsFailure;
            default:
              return FailureReasonWrapper.Types.FailureReason.UnknownError;
          }

        case AndroidInstallSession.Types.Finished.Types.Result.Unknown:
          return FailureReasonWrapper.Types.FailureReason.UnknownError;

        case AndroidInstallSession.Types.Finished.Types.Result.SignatureMismatch:
          return FailureReasonWrapper.Types.FailureReason.SignatureMismatch;

        case AndroidInstallSession.Types.Finished.Types.Result.SignatureMissing:
          return FailureReasonWrapper.Types.FailureReason.SignatureMissing;

        case AndroidInstallSession.Types.Finished.Types.Result.VersionFailedMismatchInstalledVersionConstraint:
          return FailureReasonWrapper.Types.FailureReason.VersionMismatchInstalledVersionConstraint;

        case AndroidInstallSession.Types.Finished.Types.Result.VersionFailedMismatchVersionUpgradeOnlyConstraint:
          return FailureReasonWrapper.Types.FailureReason.VersionMismatchVersionUpgradeOnlyConstraint;

        case AndroidInstallSession.Types.Finished.Types.Result.VersionFailedMismatchVersionConstraint:
          return FailureReasonWrapper.Types.FailureReason.VersionMismatchVersionConstraint;

        case AndroidInstallSession.Types.Finished.Types.Result.VersionFailedConstraintEvaluationFailure:
          return FailureReasonWrapper.Types.FailureReason.VersionConstraintEvaluationFailureUnknown;

        case AndroidInstallSession.Types.Finished.Types.Result.InstallAborted:
          return FailureReasonWrapper.Types.FailureReason.InstallAborted;

        case AndroidInstallSession.Types.Finished.Types.Result.OtherAppInstalled:
          return FailureReasonWrapper.Types.FailureReason.OtherAppInstalled;

        case AndroidInstallSession.Types.Finished.Types.Result.AllDownloadsFailedOtherAppInstalled:
          return FailureReasonWrapper.Types.FailureReason.AllDownloadsFailedOtherAppInstalled;

        case AndroidInstallSession.Types.Finished.Types.Result.AllDownloadsFailed:
          return FailureReasonWrapper.Types.FailureReason.AllDownloadsFailed;

        case AndroidInstallSession.Types.Finished.Types.Result.AllDownloadsFailedAppNotOwnedByAccount:
          return FailureReasonWrapper.Types.FailureReason.AllDownloadsFailedAppNotOwnedByAccount;

        case AndroidInstallSession.Types.Finished.Types.Result.AllDownloadsFailedAppRemovedFromPlatform:
          return FailureReasonWrapper.Types.FailureReason.AllDownloadsFailedAppRemovedFromPlatform;

        case AndroidInstallSession.Types.Finished.Types.Result.AllDownloadsFailedNoCompatibleAssetForDevice:
          return FailureReasonWrapper.Types.FailureReason.AllDownloadsFailedNoCatibleAssetForDevice;

        default:
          return FailureReasonWrapper.Types.FailureReason.UnknownError;
      }
    }

    /// <summary>
    /// The ignore is recorded before OnInstallAttemptIgnored runs, so the metric exists even when
    /// that method throws.
    /// </summary>
    public void LogInstallAttemptIgnoredWithUnexpectedState(InstallGameRequest request)
    {
      var reason = GetInstallIgnoredReason();
      LogInstallIgnored(reason, request);
      OnInstallAttemptIgnored(reason);
    }

    /// <summary>
    /// Maps the state case and status to an ignore reason. None, and any status without a case of
    /// its own, end at UnknownReason. An install status of Unknown also gives UnknownReason, never
    /// AppInstallStateUnknown.
    /// </summary>
    private InstallIgnoredReasonWrapper.Types.InstallIgnoredReason GetInstallIgnoredReason()
    {
      var singleApp = GetCurrentState();
      switch (singleApp.StateCase)
      {
        case SingleApp.StateOneofCase.UserInitiatedInstall:
          switch (singleApp.UserInitiatedInstall.Status)
          {
            case UserInitiatedInstall.Types.Status.Unknown:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.UnknownReason;
            case UserInitiatedInstall.Types.Status.InstallRequested:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyRequestedForInstall;
            case UserInitiatedInstall.Types.Status.Installing:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyInstalling;
            case UserInitiatedInstall.Types.Status.Canceling:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppIsCanceling;
            case UserInitiatedInstall.Types.Status.Installed:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyInstalled;
            case UserInitiatedInstall.Types.Status.Failed:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppInstallFailed;
            case UserInitiatedInstall.Types.Status.Canceled:
              // Should never get to this else will be caught in previous UserInitiatedStatus check
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppInstallCanceled;
            default:
              break;
          }

          break;
        case SingleApp.StateOneofCase.UserInitiatedUninstall:
          switch (singleApp.UserInitiatedUninstall.Status)
          {
            case UserInitiatedUninstall.Types.Status.Unknown:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstallStateUnknown;
            case UserInitiatedUninstall.Types.Status.UninstallRequested:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstallRequested;
            case UserInitiatedUninstall.Types.Status.Uninstalling:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstalling;
            case UserInitiatedUninstall.Types.Status.Failed:
              return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstallFailed;
            default:
              break;
          }

          break;
        case SingleApp.StateOneofCase.InstalledApp:
          // An installed app ignores install requests whatever its other fields hold.
          return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyInstalled;
        case SingleApp.StateOneofCase.None:
        default:
          break;
      }

      return InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.UnknownReason;
    }

    /// <summary>
    /// Benign states only trace. States meant to be filtered before an install request arrives
    /// throw, including the UnknownReason case, which GetInstallIgnoredReason returns for None.
    /// </summary>
    private void OnInstallAttemptIgnored(InstallIgnoredReasonWrapper.Types.InstallIgnoredReason reason)
    {
      var context = "install ignored. ";
      var currentState = GetCurrentState();

      switch (reason)
      {
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppInstallStateUnknown:
          TraceWithPrefix  (context + "Install session has unknown status.");
          break;
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyRequestedForInstall:
          TraceWithPrefix (context + "Already requested for install.");
          break;
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyInstalling:
          TraceWithPrefix (context + "Is already installing.");
          break;
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppAlreadyInstalled:
          TraceWithPrefix (context + "Is already installed.");
          break;
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppInstallFailed:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: " +
            $"{nameof(OnInstallAttemptIgnored)} should not be logging install for failed package " +
            $"{PackageName} as it should have been handled at " +
            $"{nameof(AppLibraryModule.InstallAsync)} in {nameof(AppLibraryModule)}.");
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstallStateUnknown:
          TraceWithPrefix (context + "Uninstall session has unknown status.");
          break;
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstallRequested:
          TraceWithPrefix (context + "Uninstall is requested.");
          break;
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstalling:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: {nameof(OnInstallAttemptIgnored)}" +
            $" should not be triggered for uninstalling package {PackageName}." +
            $" Users should not be able to install uninstalling games.");
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppUninstallFailed:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: {nameof(OnInstallAttemptIgnored)} should" +
            $" not be logging install for uninstalled package {PackageName} as it should" +
            $" have been handled at {nameof(AppLibraryModule.InstallAsync)} in {nameof(AppLibraryModule)}.");
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppIsCanceling:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: {nameof(OnInstallAttemptIgnored)} should" +
            $" not be triggered for canceling package {PackageName} as it should have been handled at" +
            $" logging  install {nameof(AppLibraryModule.InstallAsync)} in {nameof(AppLibraryModule)}.");
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.AppInstallCanceled:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: {nameof(OnInstallAttemptIgnored)} should" +
            $" not be logging install for canceled package {PackageName} as it should" +
            $" have been handled at {nameof(AppLibraryModule.InstallAsync)} in {nameof(AppLibraryModule)}.");
        case InstallIgnoredReasonWrapper.Types.InstallIgnoredReason.UnknownReason:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: {nameof(OnInstallAttemptIgnored)} " +
            $"unknown reason. {currentState}");
        default:
          throw new Exception($"{nameof(SingleLibraryAppScope)}: {nameof(OnInstallAttemptIgnored)} " +
            $"unhandled reason: {reason}. {currentState}");
      }
    }
    
    /// <summary>
    /// False when there is no install request or no request on it.
    /// </summary>
    private bool IsDebugAttempt() =>
      GetCurrentState().UserInitiatedInstall?.Request?.DebugRequest ?? false;

    /// <summary>
    /// Example: package "a.b" with message "x" logs "(a.b): x".
    /// </summary>
    private void TraceWithPrefix(string message) => _log.Info($"({PackageName}): {message}");

    /// <summary>
    /// The recorder action runs only when ShouldLogUpdateEvent allows it. Either way a trace line
    /// names the event code.
    /// </summary>
    internal void LogUpdateEvent(BattlestarEventCode eventCode, Action<IAppLibraryRecorderWrapper> record)
    {
      if (ShouldLogUpdateEvent())
      {
        TraceWithPrefix($"recording {eventCode}");
        record(_appLibraryRecorderWrapper);
      }
      else
      {
        TraceWithPrefix($"not recording {eventCode}");
      }
    }

    internal void LogInstallIgnored(InstallIgnoredReasonWrapper.Types.InstallIgnoredReason ignoredReason,
      InstallGameRequest request)
    {
      // A new GUID is generated for each call, so repeated ignores never share an attempt id.
      // Request-derived fields are null when the request is null.
      _appLibraryRecorderWrapper.LogInstallIgnored(
        ignoredReason,
        PackageName,
        Guid.NewGuid().ToString(),
        IsDebugAttempt(),
        AcquisitionState,
        request?.DeepLinkUrl,
        request?.GameInstallReferrer,
        request?.ForHypervisorContinuation);
    }
    #endregion
  }
}
