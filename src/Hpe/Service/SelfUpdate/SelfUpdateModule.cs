/*
 * Decides at construction which self-update controller backs the module. If the environment's
 * OmahaAppId is null or empty, the module gets a fixed state observable reporting
 * ModuleNotApplicableForInstall and a controller that only logs, returns false or does nothing.
 * Otherwise it builds a full SelfUpdateController, exposes that controller's own state observable
 * and adopts it. Callers use the same two properties either way, so they need not check how the
 * install is managed.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.EmulatorInstaller;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.OmahaUpdate;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using System;
using System.Threading;

namespace Google.Hpe.Service.SelfUpdate
{
  public sealed class SelfUpdateModule : Module<Runnable>, ISelfUpdateModule
  {
    // ISelfUpdateModule implementation
    public IStateObservable<SelfUpdateState> ObservableSelfUpdateState { get; }

    public ISelfUpdateController SelfUpdateController { get; }

    /// <summary>
    /// Every dependency except launchArgs and appSessionModule goes through Require.NotNull before
    /// use. appSessionModule defaults to null and is passed to the controller unchanged.
    /// </summary>
    public SelfUpdateModule(IUserSettingsModule userSettingsModule,
                            IRecorderModule recorderModule,
                            IBattlestarEnvironment battlestarEnvironment,
                            IPhenotypeModule phenotypeModule,
                            LaunchArgs launchArgs,
                            IResolvable<IEmulatorInstallerModule> emulatorInstallerModuleResolvable,
                            IOmahaUpdateService omahaUpdateService,
                            IResolvable<IAppSessionModule> appSessionModule = null)
      : base(null)
    {
      Require.NotNull(userSettingsModule, null);
      Require.NotNull(recorderModule, null);
      Require.NotNull(battlestarEnvironment, null);
      Require.NotNull(phenotypeModule, null);
      Require.NotNull(emulatorInstallerModuleResolvable, null);
      Require.NotNull(omahaUpdateService, null);

      // If we don't have an app id, Omaha isn't managing this install, so provide some light-weight nop
      // implementations of the required functionality.
      if (string.IsNullOrEmpty(battlestarEnvironment.OmahaAppId))
      {
        // No reference to the mutable source is kept, so nothing in this class can change this
        // reported state after construction.
        ObservableSelfUpdateState = new MutableObservable<SelfUpdateState>(
          new SelfUpdateState()
          {
            ModuleState = ModuleState.ModuleNotApplicableForInstall
          }, null).AsStateObservable;
        SelfUpdateController = new NotOmahaManagedController();
      }
      else
      {
        var controller = new SelfUpdateController(userSettingsModule,
                                                  battlestarEnvironment,
                                                  recorderModule.GlobalRecorderLogger,
                                                  phenotypeModule,
                                                  launchArgs,
                                                  emulatorInstallerModuleResolvable,
                                                  omahaUpdateService,
                                                  appSessionModule);
        // Both properties point at the same controller object, so subscribers see whatever state
        // that controller publishes.
        ObservableSelfUpdateState = controller.StateObservable;

        SelfUpdateController = controller;
        // Only this branch adopts a controller; the no-op branch adopts nothing.
        Adopt(controller);
      }
    }

    /// <summary>
    /// Static, so the nested no-op controller can log without holding a module instance.
    /// </summary>
    private static readonly Logger _log = Logger.ForEnclosingType();

    // Used when the install is not managed by Omaha.
    private sealed class NotOmahaManagedController : ISelfUpdateController
    {
      public void CheckForUpdate()
      {
        _log.Info($"Not checking for update; not Omaha managed.");
      }


      public void StartUpdate()
      {
        _log.Info($"Not starting update; not Omaha managed.");
      }

      public bool EnableUpdateAvailableEvents { get; set; }

      /// <summary>
      /// Handlers are logged and then dropped instead of stored, so this controller never raises
      /// UpdateAvailable and remove has nothing to undo.
      /// </summary>
      public event EventHandler<SelfUpdateState> UpdateAvailable
      {
        add
        {
          _log.Info($"Not adding UpdateAvailable handler; not Omaha managed.");
        }

        remove
        {
        }
      }

      /// <summary>
      /// Always false here, and Convert below does nothing.
      /// </summary>
      public bool CanConvert()
      {
        return false;
      }

      public void Convert()
      {
      }

      /// <summary>
      /// The token is ignored; the call only logs.
      /// </summary>
      public void PauseIdleUpdateChecks(CancellationToken ct)
      {
        _log.Info($"Not pausing idle check update; not Omaha managed.");
      }
    }
  }
}
