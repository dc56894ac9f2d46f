/*
 * Watches emulator state, the foreground account and failed user interactions to decide when the
 * Android data must be wiped and how the user is led through that recovery. A failed launch,
 * install or uninstall with a data-wipe reason starts one recovery flow at a time. An atomic flag
 * guards the flow, and snapshot updates stay paused while it runs. The flow either wipes directly,
 * wipes and installs pending games, or shows a recovery dialog whose choice leads to restart,
 * repair with reinstall, full wipe or nothing. Every wipe goes through PerformDataWipeAsync, which
 * captures state, stops the emulator, cleans user data and resets the Android library. When an
 * account later becomes foreground, games stored for it before a wipe are offered for reinstall,
 * and only the newest such batch is kept alive.
 */
namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Windows.Threading;

using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Interaction;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.UserData;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;

/// <summary>
/// Module for handling data wipe events during Kiwi initialization.
/// </summary>
public class DataWipeFixModule : Module<BssStages.EmulatorCompatible, BssStages.GooglePlayGames>
{
  private static readonly Logger _log = Logger.ForEnclosingType();
  private readonly IEmulatorModule _emulatorModule;
  private readonly IUserDataModule _userDataModule;
  private readonly IAppLibraryModule _appLibraryModule;
  private readonly Dispatcher _dispatcher;
  private readonly IRecorderLogger _recorderLogger;
  private readonly IDialogService _dialogService;
  private readonly IFeedbackModule _feedbackModule;
  private readonly IDataWipeFixStateManager _dataWipeFixStateManager;
  private readonly IDataWipeFixUiManager _dataWipeFixUiManager;
  private readonly IForegroundAppLibraryQueries _foregroundAppLibraryQueries;
  private readonly IGameInstallationManager _gameInstallationManager;
  private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
  private readonly IAppShortcutsModule _appShortcutsModule;
  private readonly IUserInteractionModule _userInteractionModule;
  private readonly IExitService _exitService;
  private readonly GameReinstallCompleteNotificationManager _gameReinstallCompleteNotificationManager;
  private readonly IInstancesModule _instancesModule;
  /// <summary>
  /// Captures the relevant details of an interaction failure that just occurred.
  /// </summary>
  private readonly record struct InteractionFailureDetails(
      InteractionFailed FailedInteraction,
      TriggeringUserAction UserAction,
      DateTimeOffset UpdateTime);
  /// <summary>
  /// Cancellation source of the newest HandleForegroundAccountChangeAsync batch. A new foreground
  /// account cancels it. The batch clears the field in its finally only if the field still holds
  /// its own source, so a newer batch's source is never overwritten with null.
  /// </summary>
  private volatile CancellationTokenSource? _handleAccountChangeCts;
  /// <summary>
  /// Set through CompareAndSet when a recovery flow starts and reset by EndRecoveryFlow. While it
  /// is true, further data-wipe failures seen by ObserveUserInteractionStateAsync are dropped
  /// rather than queued.
  /// </summary>
  private AtomicBoolean _isRecoveryFlowInProgress;
  /// <summary>
  /// DataWipeFixModule constructor.
  /// </summary>
  public DataWipeFixModule(
      IEmulatorModule emulatorModule,
      IPhenotypeModule phenotypeModule,
      IUserDataModule userDataModule,
      IAppLibraryModule appLibraryModule,
      Dispatcher dispatcher,
      IRecorderModule recorderModule,
      IDialogService dialogService,
      IExitService exitService,
      IFeedbackModule feedbackModule,
      IDataWipeFixUiManager dataWipeFixUiManager,
      IDataWipeFixStateManager dataWipeFixStateManager,
      IForegroundAppLibraryQueries foregroundAppLibraryQueries,
      IGameInstallationManager gameInstallationManager,
      IKiwiEmulatorModule kiwiEmulatorModule,
      IAppShortcutsModule appShortcutsModule,
      GameReinstallCompleteNotificationManager gameReinstallCompleteNotificationManager,
      IInstancesModule instancesModule,
      IUserInteractionModule userInteractionModule) : base(name: null)
  {
    this._emulatorModule = Require.NotNull(emulatorModule);
    this._userDataModule = Require.NotNull(userDataModule);
    this._appLibraryModule = Require.NotNull(appLibraryModule);
    this._dispatcher = Require.NotNull(dispatcher);
    // Only the global recorder logger is kept from the recorder module; every dialog and data-wipe
    // event below is recorded through it.
    this._recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
    this._exitService = Require.NotNull(exitService);
    this._dialogService = Require.NotNull(dialogService);
    this._feedbackModule = Require.NotNull(feedbackModule);
    this._dataWipeFixStateManager = Require.NotNull(dataWipeFixStateManager);
    this._dataWipeFixUiManager = Require.NotNull(dataWipeFixUiManager);
    this._foregroundAppLibraryQueries = Require.NotNull(foregroundAppLibraryQueries);
    this._gameInstallationManager = Require.NotNull(gameInstallationManager);
    this._kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
    this._appShortcutsModule = Require.NotNull(appShortcutsModule);
    this._gameReinstallCompleteNotificationManager = Require.NotNull(gameReinstallCompleteNotificationManager);
    this._instancesModule = Require.NotNull(instancesModule);
    this._userInteractionModule = Require.NotNull(userInteractionModule);

    Host(_gameInstallationManager);
    Host(_gameReinstallCompleteNotificationManager);
    Host(_dataWipeFixStateManager);

    // Each observer receives the flags controller as its first argument; this one is also gated on
    // the app library controller, the next on the instances controller, and the last on the flags
    // alone.
    WhenActive(
      Require.NotNull(phenotypeModule).FlagsController,
      _appLibraryModule.Controller)
      .AsyncCall(ObserveEmulatorStateAsync);

    WhenActive(
      Require.NotNull(phenotypeModule).FlagsController,
      _instancesModule.Controller)
      .AsyncCall(ObserveForegroundAccountChangeAsync);

    // Track user triggered data wipe failures to trigger a data wipe fix dialog.
    WhenActive(Require.NotNull(phenotypeModule).FlagsController)
        .AsyncCall(ObserveUserInteractionStateAsync);
  }

  /// <summary>
  /// Chooses among four dialog variants from two facts: whether a restart was requested recently,
  /// and whether the foreground account has no installed games while another account has some.
  /// Example: a recent restart with hasOnlyBackgroundGames false gives ReinstallDefault, while no
  /// recent restart with true gives RepairAndDeleteWithRestartAsDefault.
  /// </summary>
  private async Task TriggerRecoveryDialogAsync(
    RecoveryTriggerCause recoveryTriggerCause,
    TriggeringUserAction triggeringUserAction,
    bool hasOnlyBackgroundGames,
    CancellationToken cancellationToken)
  {
    _log.Info(
          $"Recovery dialog triggered for cause: {recoveryTriggerCause}, ",
          $"action: {triggeringUserAction}");

    RecoveryDialogType dialogType;
    if (_dataWipeFixStateManager.WasRestartRequestedRecently())
    {
      dialogType = hasOnlyBackgroundGames
        ? RecoveryDialogType.RepairAndDeleteWithDeleteAsDefault
        : RecoveryDialogType.ReinstallDefault;
    }
    else
    {
      dialogType = hasOnlyBackgroundGames
        ? RecoveryDialogType.RepairAndDeleteWithRestartAsDefault
        : RecoveryDialogType.RestartDefault;
    }

    RecordDetails dialogDetails = DataWipeFixLogUtil.CreateDialogShownRecordDetails(
      dialogType,
      triggeringUserAction,
      _kiwiEmulatorModule.GetLastSecureEnvState(),
      _kiwiEmulatorModule.GetGuestDiskDetails());

    // The trigger cause is recorded as the event's numeric value, alongside the dialog type, the
    // user action, the secure environment state and the guest disk details.
    _recorderLogger.LogInstantEventWithDescriptor(
      BattlestarEventCode.EventDataWipeDialogShown,
      (long)recoveryTriggerCause,
      dialogDetails);

    // The dialog runs on the dispatcher's thread. Awaiting the DispatcherOperation yields the Task
    // returned by ShowMessageDialogAsync without awaiting it, so this method returns once the
    // dialog has started. The recovery flow is ended by that method's finally block.
    await _dispatcher.InvokeAsync(() =>
      ShowMessageDialogAsync(
        cancellationToken,
        triggeringUserAction,
        dialogType,
        recoveryTriggerCause));
  }

  /// <summary>
  /// Reacts to every emulator state change. The three stopping reasons matched below are the same
  /// ones RecoveryCauseToStoppingReason produces for the data-wipe causes.
  /// </summary>
  private async Task ObserveEmulatorStateAsync(
      IPhenotypeFlagsController phenotypeFlagsController,
      CancellationToken cancellationToken)
  {
    await foreach (EmulatorState state in _emulatorModule.ObservableEmulatorState.AllChangesAsync(cancellationToken))
    {
      if (state.IsStarting() || state.IsRunning())
      {
        // Force dismiss any data wipe pop ups when kiwi initializing or running.
        _dataWipeFixUiManager.DismissDataWipeDialogs();
      }
      else if (state.Stopping?.StoppingReason is
                (StoppingReason.OverlayfsCorrupt or
                 StoppingReason.FvmInfraBlockCorrupted or
                 StoppingReason.UpdateNotOwnerAuthentication))
      {
        // With the dialog flag off, the legacy feedback dialog is awaited inside the loop, so
        // later state changes wait until the user closes it. With the flag on, only the
        // data-wipe-requested flag on the user data controller is set and no dialog is shown here.
        if (!phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog)
        {
          await ShowLegacyFeedbackElicitingDialogAsync(cancellationToken);
        }
        else
        {
          // If data wipe phenotype flag is enabled, handle data wipe trigger here.
          _userDataModule.UserDataController.SetDataWipeRequestedFlag(true);
        }
      }
    }
  }

  /// <summary>
  /// Shared by the Delete choice, the repair path and the direct wipe branches of
  /// HandleDataWipeTriggerAsync. The steps run in a fixed order: capture state, record the event,
  /// stop the emulator, clean user data, reset the Android library.
  /// </summary>
  private async Task PerformDataWipeAsync(RecoveryTriggerCause recoveryTriggerCause)
  {
    // Capture and update the state before stopping the emulator,
    // so that we can reinstall games on the next login.
    try
    {
      // Runs before the emulator is stopped and data is cleaned. A failure here is only logged, so
      // the wipe still proceeds without saved state.
      _dataWipeFixStateManager.CaptureAndUpdateDataWipeFixState();
    }
    catch (Exception ex)
    {
      _log.Warn($"Failed to capture DataWipeFixModuleState with Exception {ex}");
    }

    // Sits outside any try block. For a cause other than the three data-wipe causes,
    // RecoveryCauseToDataWipeEvent throws, and the method exits before the emulator is touched.
    LogDataWipeEvent(recoveryTriggerCause);

    try
    {
      // BlockingCall only hands over the controller; the stop task is captured there and awaited
      // afterwards. stopTask stays null if the callback never runs.
      Task? stopTask = null;
      await WhenActive(_emulatorModule.Controller).BlockingCall(controller =>
      {
        stopTask = controller.StopEmulatorAsync(RecoveryCauseToStoppingReason(recoveryTriggerCause));
      });
      if (stopTask is not null)
      {
        await stopTask;
      }
    }
    catch (ScopeInvalidatedException)
    {
    }
    catch (Exception ex)
    {
      // Any other stop failure, including the InvalidOperationException from
      // RecoveryCauseToStoppingReason, is logged and the wipe continues. An invalidated controller
      // scope is ignored silently.
      _log.Warn($"Failed to stop emulator during data wipe with Exception {ex}");
    }
    // Cleanup and the library reset run whether or not the stop succeeded; the library is reset
    // with the DataWipe host state.
    await _kiwiEmulatorModule.CleanUpUserDataAsync();
    _appLibraryModule.ResetAndroidLibrary(HostSystemStateWrapper.Types.HostSystemState.DataWipe);
  }

  /// <summary>
  /// Maps each of the three data-wipe causes to an emulator stopping reason. Any other cause, such
  /// as Unknown or PendingReinstall, throws InvalidOperationException.
  /// </summary>
  private StoppingReason RecoveryCauseToStoppingReason(RecoveryTriggerCause recoveryTriggerCause)
  {
    StoppingReason stoppingReason;
    switch (recoveryTriggerCause)
    {
      case RecoveryTriggerCause.ModificationDetected:
        stoppingReason = StoppingReason.OverlayfsCorrupt;
        break;
      case RecoveryTriggerCause.JornalingFailure:
        stoppingReason = StoppingReason.FvmInfraBlockCorrupted;
        break;
      case RecoveryTriggerCause.AppUpdateRestricted:
        stoppingReason = StoppingReason.UpdateNotOwnerAuthentication;
        break;
      default:
        throw new InvalidOperationException();
    }

    return stoppingReason;
  }

  /// <summary>
  /// Maps the same three causes to the recorder event for the wipe; any other cause throws
  /// InvalidOperationException to the caller.
  /// </summary>
  private BattlestarEventCode RecoveryCauseToDataWipeEvent(RecoveryTriggerCause recoveryTriggerCause)
  {
    BattlestarEventCode eventCode;
    switch (recoveryTriggerCause)
    {
      case RecoveryTriggerCause.ModificationDetected:
        eventCode = BattlestarEventCode.EventDataWipeDueToModifiedSystem;
        break;
      case RecoveryTriggerCause.JornalingFailure:
        eventCode = BattlestarEventCode.EventDataWipeDueToJournalingFailure;
        break;
      case RecoveryTriggerCause.AppUpdateRestricted:
        eventCode = BattlestarEventCode.EventDataWipeDueAppUpdateFailure;
        break;
      default:
        throw new InvalidOperationException();
    }
    return eventCode;
  }

  /// <summary>
  /// Also called on its own when no foreground account exists, in which case no wipe follows the
  /// recorded event.
  /// </summary>
  private void LogDataWipeEvent(RecoveryTriggerCause recoveryTriggerCause)
  {
    RecordDetails dataWipeDetails = DataWipeFixLogUtil.CreateDataWipeEventsRecordDetails(
      recoveryTriggerCause,
      _kiwiEmulatorModule.GetLastSecureEnvState(),
      _kiwiEmulatorModule.GetGuestDiskDetails());

    _recorderLogger.LogInstantEventWithDescriptor(
      RecoveryCauseToDataWipeEvent(recoveryTriggerCause),
      (long)recoveryTriggerCause,
      dataWipeDetails);
  }

  /// <summary>
  /// Records the recovery action the user picked, tied to the dialog type and to the user action
  /// that started the flow.
  /// </summary>
  private void LogRecoveryDialogUserAction(
      RecoveryDialogType dialogType,
      TriggeringUserAction originatingUserAction,
      RecoveryAction recoveryAction,
      RecoveryTriggerCause recoveryTriggerCause)
  {
    RecordDetails recordDetails = DataWipeFixLogUtil.CreateUserActionRecordDetails(
            dialogType,
            originatingUserAction,
            recoveryAction,
            _kiwiEmulatorModule.GetLastSecureEnvState(),
            _kiwiEmulatorModule.GetGuestDiskDetails());

    _recorderLogger.LogInstantEventWithDescriptor(
      BattlestarEventCode.EventDataWipeDialogActed,
      (long)recoveryTriggerCause,
      recordDetails);
  }

  /// <summary>
  /// Records the outcome of the reinstall-games dialog. When the user declined, areGamesSelected is
  /// false and reinstallContext is null; otherwise the context carries the selected game count.
  /// </summary>
  private void LogGameReinstallDialogUserAction(
      RecoveryDialogType dialogType,
      TriggeringUserAction originatingUserAction,
      bool areGamesSelected,
      RecoveryTriggerCause recoveryTriggerCause,
      RecoveryDialogDetails.Types.ReinstallContext? reinstallContext)
  {
    RecordDetails recordDetails = DataWipeFixLogUtil.CreateGameSelectionRecordDetails(
            dialogType,
            originatingUserAction,
            areGamesSelected,
            _kiwiEmulatorModule.GetLastSecureEnvState(),
            _kiwiEmulatorModule.GetGuestDiskDetails(),
            reinstallContext);

    _recorderLogger.LogInstantEventWithDescriptor(
      BattlestarEventCode.EventDataWipeDialogGameReinstallSubmitted,
      (long)recoveryTriggerCause,
      recordDetails);
  }

  /// <summary>
  /// With the dialog flag off, returns at once and never watches account changes. Each non-null
  /// foreground library id cancels the batch in flight and starts a new one without awaiting it, so
  /// an older batch stops at its next cancellation check.
  /// </summary>
  private async Task ObserveForegroundAccountChangeAsync(
      IPhenotypeFlagsController phenotypeFlagsController,
      CancellationToken cancellationToken)
  {
    if (!phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog)
    {
      return;
    }

    // AllChangesOfAsync yields the previous and current selected ids, and only the current one is
    // used. A null id, meaning no foreground instance or no association, is skipped.
    await foreach (var (_, foregroundLibrary) in
        _instancesModule.ObservableState
            .AllChangesOfAsync(GetForegroundAppLibraryId, cancellationToken))
    {
      if (foregroundLibrary is not null)
      {
        _log.Info($"Foreground account changed. Checking for pending data wipe reinstalls.");
        _handleAccountChangeCts?.Cancel();
        _ = HandleForegroundAccountChangeAsync(foregroundLibrary, cancellationToken);
      }
    }
  }

  /// <summary>
  /// Returns null when there is no foreground instance id, when that id is missing from Instances,
  /// or when the instance has no associations.
  /// </summary>
  private static AppLibraryId? GetForegroundAppLibraryId(
      InstancesModuleState instancesState)
  {
    InstanceId? foregroundInstanceId = instancesState.ForegroundInstanceId;
    if (foregroundInstanceId is null
        || !instancesState.Instances.TryGetValue(foregroundInstanceId, out InstanceState? foregroundInstance))
    {
      return null;
    }

    return foregroundInstance.Associations?.AppLibraryId;
  }

  /// <summary>
  /// Offers reinstall of the games stored before a wipe for the account now in the foreground. The
  /// linked source ends this batch when either the observer's token or a newer batch cancels it.
  /// The field is set before the first await, so the observer can already cancel the batch once
  /// this call returns.
  /// </summary>
  private async Task HandleForegroundAccountChangeAsync(
      AppLibraryId foregroundAppLibraryId,
      CancellationToken cancellationToken)
  {
    using CancellationTokenSource thisBatchCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    try
    {
      _handleAccountChangeCts = thisBatchCts;
      DataWipeFixModuleState currentState = _dataWipeFixStateManager.ObservableDataWipeState.GetCurrentState();
      thisBatchCts.Token.ThrowIfCancellationRequested();
      // An account with no entry, or with an entry holding zero games, ends the batch without a
      // dialog, and the entry is left unchanged.
      if (!currentState.GamesBeforeDataWipe.TryGetValue(foregroundAppLibraryId, out UserInstalledGamesBeforeDataWipe gamesBeforeDataWipe))
      {
        _log.Info($"No datawipestate found for the foreground account, no need to reinstall games.");
        return;
      }

      if (gamesBeforeDataWipe.AndroidGames.Count == 0)
      {
        _log.Info($"No games are present in the datawipestate, no need to reinstall games.");
        return;
      }

      List<SingleApp> androidGames = gamesBeforeDataWipe.AndroidGames.Select(ToSingleApp).ToList();

      // Ask user which games they wish to restore after the data wipe.
      List<string>? userSelectedGames = await _dataWipeFixUiManager.ShowReinstallGamesDialogAsync(
          androidGames,
          isRepairFlow: false,
          thisBatchCts.Token);

      // The dialog result is recorded before the cancellation check. A choice made in a batch that
      // was cancelled meanwhile is still logged but then not acted on.
      LogGameReinstallDialogUserAction(
        RecoveryDialogType.ReinstallGames,
        TriggeringUserAction.AccountChange,
        userSelectedGames != null,
        RecoveryTriggerCause.PendingReinstall,
        userSelectedGames != null ? new() { ReinstallGameCount = userSelectedGames.Count } : null);

      thisBatchCts.Token.ThrowIfCancellationRequested();
      if (userSelectedGames is null)
      {
        _log.Info($"User declined to reinstall games.");
        _dataWipeFixStateManager.RemoveAppLibraryId(foregroundAppLibraryId);
        return;
      }

      // Reinstall starts without being awaited and without a token, so a later account change does
      // not cancel it. No wipe runs on this path, unlike the repair path.
      _ = HandleReInstallationAsync(new HashSet<string>(userSelectedGames), foregroundAppLibraryId);
    }
    catch (OperationCanceledException)
    {
      _log.Info($"Reinstall games was cancelled for a new batch.");
    }
    finally
    {
      Interlocked.CompareExchange(ref _handleAccountChangeCts, null, thisBatchCts);
    }
  }

  /// <summary>
  /// Builds the SingleApp shape the reinstall dialog takes, using the stored game's package name,
  /// title and icon URL.
  /// </summary>
  private static SingleApp ToSingleApp(StoredAndroidGame storedGame) =>
      new SingleApp
      {
        PackageName = storedGame.PackageName,
        GameMetadata = new GameMetadata
        {
          Title = storedGame.Title,
          AppIcon = new ImageData { Url = storedGame.IconUrl }
        }
      };

  /// <summary>
  /// Displays a message to the user and handles the chosen recovery action.
  /// </summary>
  private async Task ShowMessageDialogAsync(CancellationToken token, TriggeringUserAction originatingUserAction, RecoveryDialogType dialogType, RecoveryTriggerCause recoveryTriggerCause)
  {
    // The finally ends the recovery flow on every outcome, including cancellation or an exception
    // from the dialog or the chosen action, which lets the next data-wipe failure start a new
    // flow.
    try
    {
      RecoveryAction chosenRecoveryAction = await _dataWipeFixUiManager.ShowRecoveryDialogAsync(token, dialogType, originatingUserAction);
      LogRecoveryDialogUserAction(dialogType, originatingUserAction, chosenRecoveryAction, recoveryTriggerCause);

      switch (chosenRecoveryAction)
      {
        case RecoveryAction.Restart:
          _log.Info($"Restarting machine per user's selection.");
          // Saved before exiting, so that on the next recovery dialog WasRestartRequestedRecently
          // can select the Reinstall or Delete default variants.
          _dataWipeFixStateManager.SaveLastRestartTime();
          _exitService.ExitApp(IExitService.ExitType.Restart, ServiceExitReason.DataWipeDialogRestart);
          break;

        case RecoveryAction.Reinstall:
          _log.Info($"Repairing Google Play Games per user selection");
          await RepairAndReinstallGamesAsync(originatingUserAction, recoveryTriggerCause, token);
          break;

        case RecoveryAction.Delete:
          _log.Info($"Deleting all games per user selection.");
          await PerformDataWipeAsync(recoveryTriggerCause);
          break;

        case RecoveryAction.Cancel:
          // Nothing do to, go with the status Quo
          _log.Info($"User declined all the actions recommended, so do nothing.");
          break;
      }
    }
    finally
    {
      EndRecoveryFlow();
    }
  }

  /// <summary>
  /// Performs a recovery operation by wiping data of Kiwi AVD, collecting games
  /// the user wants to reinstall, and executing the resulting reinstallation process.
  /// </summary>
  /// <exception cref="OperationCanceledException">
  /// Thrown if the operation is canceled via the cancellation token.
  /// </exception>
  private async Task RepairAndReinstallGamesAsync(
      TriggeringUserAction originatingUserAction,
      RecoveryTriggerCause recoveryTriggerCause,
      CancellationToken cancellationToken)
  {
    // With no foreground account there is no snapshot to offer, so data is wiped and the legacy
    // feedback dialog is shown instead.
    AppLibraryId? foregroundAppLibraryId = _foregroundAppLibraryQueries.GetForegroundAppLibraryId();
    if (foregroundAppLibraryId is null)
    {
      _log.Info($"No foreground user found, cannot show reinstall dialog.");
      await PerformDataWipeAsync(recoveryTriggerCause);
      await ShowLegacyFeedbackElicitingDialogAsync(cancellationToken);
      return;
    }

    // The snapshot's installed apps are the list offered for reinstall; a missing snapshot counts
    // as empty.
    UserAppLibrarySnapshot? foregroundSnapshot = _dataWipeFixStateManager.GetAppLibrarySnapshot(foregroundAppLibraryId);
    IReadOnlyDictionary<string, SingleApp> pkgInstalled = foregroundSnapshot?.InstalledApps
        ?? new Dictionary<string, SingleApp>();
    List<SingleApp> installedGames = [.. pkgInstalled.Values];

    // With nothing to offer, the wipe runs straight away without the games dialog.
    if (pkgInstalled.Count == 0)
    {
      _log.Warn($"No installed games snapshot available for repair, wiping data.");
      await PerformDataWipeAsync(recoveryTriggerCause);
      return;
    }

    // Ask user which games they wish to restore after repair.
    List<string>? userSelectedGames = await _dataWipeFixUiManager.ShowReinstallGamesDialogAsync(
        installedGames,
        isRepairFlow: true,
        cancellationToken);

    LogGameReinstallDialogUserAction(
      RecoveryDialogType.ReinstallGames,
      originatingUserAction,
      userSelectedGames != null,
      recoveryTriggerCause,
      userSelectedGames != null ? new() { ReinstallGameCount = userSelectedGames.Count } : null);
    // Declining the games dialog leaves the data untouched, because no wipe happens on this path;
    // the flow still ends in ShowMessageDialogAsync.
    if (userSelectedGames is null)
    {
      _log.Info($"User declined to reinstall games.");
      return;
    }

    // The wipe runs only after the user has chosen games. Packages still installing in the
    // snapshot are added to the selection, and the set drops duplicates. Example: selected {a, b}
    // and installing {b, c} give {a, b, c}.
    await PerformDataWipeAsync(recoveryTriggerCause);
    var gamesToInstall = userSelectedGames.ToHashSet();
    if (foregroundSnapshot?.InstallingPackages != null)
    {
      gamesToInstall.UnionWith(foregroundSnapshot.InstallingPackages);
    }

    await HandleReInstallationAsync(gamesToInstall, foregroundAppLibraryId);
  }

  /// <summary>
  /// Handles the reinstallation of games after a recovery process.
  /// </summary>
  private async Task HandleReInstallationAsync(HashSet<string> gamesToInstall, AppLibraryId foregroundAppLibraryId)
  {
    // Packages that had a desktop shortcut are read from the stored pre-wipe games before
    // GetInstallGameRequestsAndUpdateState runs, so they reflect the state as it was when this
    // method began. A missing state or a missing account entry leaves the list empty.
    DataWipeFixModuleState? currentState = _dataWipeFixStateManager.ObservableDataWipeState.GetCurrentState();
    List<string> appShortcutPackages = [];
    if (currentState is not null && currentState.GamesBeforeDataWipe.TryGetValue(foregroundAppLibraryId, out UserInstalledGamesBeforeDataWipe? gamesBeforeDataWipe))
    {
      appShortcutPackages = gamesBeforeDataWipe?.AndroidGames.Where(g => g.IsAppShortcutCreated).Select(g => g.PackageName).ToList() ?? [];
    }

    List<InstallGameRequest> requests = _dataWipeFixStateManager.GetInstallGameRequestsAndUpdateState(
        gamesToInstall, foregroundAppLibraryId);
    // The success count only decides whether completion notifications are tracked; failed installs
    // are not retried here.
    int reinstallSuccessCount = await _gameInstallationManager.InstallGamesAsync(
        requests);
    if (reinstallSuccessCount > 0)
    {
      _log.Info($"Reinstalled {reinstallSuccessCount} games during the recovery reinstall.");
      // Tracking starts only when at least one reinstall succeeded, and it is not awaited.
      _gameReinstallCompleteNotificationManager.TrackReinstallsAsync(requests);
    }

    // Shortcuts are recreated one package at a time for each package that had one before, whether
    // or not that package's reinstall succeeded. Each result is logged but not retried.
    if (appShortcutPackages.Any())
    {
      _log.Info($"Attempting to recreate desktop shortcuts.");
      foreach (var packageName in appShortcutPackages)
      {
        CreateShortcutsRequest request = new CreateShortcutsRequest { PackageName = packageName };
        request.ShortcutType.Add(Google.Hpe.Service.AppShortcuts.ProtoExtensions.ToShortcutType(AppShortcutType.Desktop));
        var result = await WhenActive(_appShortcutsModule.GetController()).AsyncReturn((c, _) => c.HandleShortcutsCreationRequestAsync(request));
        _log.Info($"AppShortcut creation request for {packageName}:{(result ? "Handled" : "Failed")}");
      }
    }
  }

  /// <summary>
  /// Used when the dialog flag is off or no foreground account exists. The primary button opens
  /// feedback, and any other outcome does nothing.
  /// </summary>
  private async Task ShowLegacyFeedbackElicitingDialogAsync(CancellationToken cancellationToken)
  {
    DialogModel dialogModel = new DialogModel
    {
      Header = StringResources.GenericErrorWithErrorCodeTitle,
      Body = StringResources.AndroidWipeRequiredProd_v2025,
      PrimaryAction = StringResources.SendFeedbackButtonText,
      SecondaryAction = StringResources.DialogCloseText
    };

    DialogOutcome arrpActionTakenByUser =
        await _dialogService.ShowThemedDialogAsync(dialogModel, cancellationToken);

    if (arrpActionTakenByUser == DialogOutcome.Primary)
    {
      _log.Warn($"Launching feedback from user prompt: {dialogModel.Body}");
      _feedbackModule.LaunchFeedback();
    }
  }

  /// <summary>
  /// Returns at once when the dialog flag is off. A result counts as a change only if it is
  /// non-null and its UpdateTime is later than the previous one's. Example: a launch failure at
  /// 10:00 is handled, a later state still showing that 10:00 failure is ignored, and an install
  /// failure at 10:05 is emitted.
  /// </summary>
  private async Task ObserveUserInteractionStateAsync(
      IPhenotypeFlagsController phenotypeFlagsController,
      CancellationToken cancellationToken)
  {
    if (!phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog)
    {
      return;
    }

    await foreach (InteractionFailureDetails? failureOrNull in
        _userInteractionModule.UserInteractionStateObservable
        .LatestChangesOfAsync(
            GetDataWipeFailureOrNull,
            cancellationToken,
            changeDetector: new((prev, curr) => curr is { UpdateTime: var currTime } && currTime > (prev?.UpdateTime ?? default))))
    {
      // A null result means the current state holds no data-wipe failure, so it is skipped.
      if (!failureOrNull.HasValue)
      {
        continue;
      }

      InteractionFailureDetails failureDetails = failureOrNull.Value;

      // Flow not already in progress.
      if (_isRecoveryFlowInProgress.CompareAndSet(false, true))
      {
        // Only the caller that flips the flag from false to true starts a flow. Snapshot updates
        // are paused before the handler runs, and awaiting the handler holds the loop; on the
        // dialog path that covers only starting the dialog.
        StartRecoveryFlow();
        await HandleDataWipeTriggerAsync(failureDetails, cancellationToken);
      }
    }
  }

  /// <summary>
  /// Pauses snapshot updates for the whole recovery flow; only EndRecoveryFlow resumes them.
  /// </summary>
  private void StartRecoveryFlow() => _dataWipeFixStateManager.SetSnapshotUpdatesPaused(true);

  /// <summary>
  /// Clears the in-progress flag, then resumes snapshot updates. Every branch of
  /// HandleDataWipeTriggerAsync reaches it, either in its own finally or in ShowMessageDialogAsync.
  /// </summary>
  private void EndRecoveryFlow()
  {
    _isRecoveryFlowInProgress.Value = false;
    _dataWipeFixStateManager.SetSnapshotUpdatesPaused(false);
  }

  private async Task HandleDataWipeTriggerAsync(
      InteractionFailureDetails failureDetails,
      CancellationToken cancellationToken)
  {
    AppLibraryId? foregroundAppLibraryId = _foregroundAppLibraryQueries.GetForegroundAppLibraryId();
    // The cause is always one of the three data-wipe causes here, because GetDataWipeFailureOrNull
    // only returns failures that pass IsDataWipeReason.
    RecoveryTriggerCause causeForTrigger = ToRecoveryTriggerCause(failureDetails.FailedInteraction.Reason);

    if (foregroundAppLibraryId is null)
    {
      // This branch records the wipe event and shows the legacy dialog; PerformDataWipeAsync is
      // not called.
      _log.Info($"No foreground user found, perform legacy data wipe.");
      try
      {
        LogDataWipeEvent(causeForTrigger);
        await ShowLegacyFeedbackElicitingDialogAsync(cancellationToken);
      }
      finally
      {
        EndRecoveryFlow();
      }
      return;
    }

    bool anyAccountHasGames = _dataWipeFixStateManager.HasInstalledGamesInAnyLibrary();
    var foregroundSnapshot = _dataWipeFixStateManager.GetAppLibrarySnapshot(foregroundAppLibraryId);
    var uninstallingPackagesForForeground = new HashSet<string>(
        foregroundSnapshot?.UninstallingPackages ?? []);
    var installingPackagesForForeground = new HashSet<string>(
        foregroundSnapshot?.InstallingPackages ?? []);

    // Worked cases: no account has games but the foreground has pending installs, so wipe then
    // install them. No games and only pending uninstalls means a wipe with no dialog. Some account
    // has games but the foreground has none installed, so the dialog gets hasOnlyBackgroundGames
    // true. No games and nothing pending gives the dialog with false. Installing is tested first,
    // so it wins when both installs and uninstalls are pending.
    bool isTotalUninstall = !anyAccountHasGames && uninstallingPackagesForForeground.Any();
    bool isOnlyInstallingFlow = !anyAccountHasGames && installingPackagesForForeground.Any();
    int installedGamesCount = foregroundSnapshot?.InstalledApps.Count ?? 0;
    bool foregroundHasOnlyPreloadSuccess = anyAccountHasGames && installedGamesCount == 0;

    if (isOnlyInstallingFlow)
    {
      // If there are zero games for any user to reinstall and some pending installs for the
      // current foreground user, wipe data and trigger pending installs so we can store them to the user.
      _log.Info($"No games installed. Wiping data and installing triggering games");
      try
      {
        // Pending installs are requested after the wipe, non-quiet and for the foreground account;
        // the success count is not checked.
        await PerformDataWipeAsync(causeForTrigger);
        // Reinstall the games that were pending install for the current foreground user.
        await _gameInstallationManager.InstallGamesAsync(installingPackagesForForeground.Select(
            install => new InstallGameRequest
            {
              PackageName = install,
              AndroidAppLibraryId = foregroundAppLibraryId.AsExplicitString(),
              Quiet = false
            }).ToList());
      }
      finally
      {
        EndRecoveryFlow();
      }
    }
    else if (isTotalUninstall)
    {
      // If there are zero games for any user to reinstall, and the current foreground
      // user has some games pending uninstall, wipe data directly without a dialog.
      _log.Info($"Total uninstall detected. Wiping data directly without a dialog.");
      try
      {
        await PerformDataWipeAsync(causeForTrigger);
      }
      finally
      {
        EndRecoveryFlow();
      }
    }
    else
    {
      // Default: show the dialog.
      await TriggerRecoveryDialogAsync(
        causeForTrigger,
        failureDetails.UserAction,
        foregroundHasOnlyPreloadSuccess,
        cancellationToken);
    }
  }

  /// <summary>
  /// Returns non-null <see cref="InteractionFailureDetails"/> if:
  /// 1. There's been a new failure compared to previously stored data, and
  /// 2. The new failure is caused by a user action.
  /// 3. New failure is caused by a data wipe reason.
  /// </summary>
  private static InteractionFailureDetails? GetDataWipeFailureOrNull(UserInteractionState? state)
  {
    // Picks the newest data-wipe failure among the last launch, install and uninstall. Whether it
    // is new compared with earlier states is decided by the change detector in
    // ObserveUserInteractionStateAsync, not here.
    if (state == null)
    {
      return null;
    }

    InteractionFailed? failure = null;
    TriggeringUserAction outputUserAction = TriggeringUserAction.Unknown;
    DateTimeOffset maxTimepoint = default;

    // Check Game Launch failure
    if (maxTimepoint < state.LastGameLaunch?.LaunchDetails.UpdateTime)
    {
      // Comparing with a null UpdateTime is false, so a missing record is skipped. Only a
      // data-wipe failure moves maxTimepoint, so a newer success does not hide an older data-wipe
      // failure. Example: launch failed with VmWriteFailure at T1 and an install succeeded at T2,
      // so the launch is returned.
      if (state.LastGameLaunch?.Failed is { } gameLaunchFailure
          && IsDataWipeReason(gameLaunchFailure.Reason))
      {
        failure = gameLaunchFailure;
        maxTimepoint = state.LastGameLaunch.LaunchDetails.UpdateTime;
        outputUserAction = TriggeringUserAction.GameLaunch;
      }
    }

    // Check Game Install failure
    if (maxTimepoint < state.LastGameInstall?.InstallDetails.UpdateTime)
    {
      // A later category wins only if it is strictly newer, so on equal times the earlier one is
      // kept, in the order launch, install, uninstall.
      if (state.LastGameInstall?.Failed is { } gameInstallFailure
          && IsDataWipeReason(gameInstallFailure.Reason))
      {
        maxTimepoint = state.LastGameInstall.InstallDetails.UpdateTime;
        failure = gameInstallFailure;
        outputUserAction = TriggeringUserAction.GameInstall;
      }
    }

    // Check Game Uninstall failure
    if (maxTimepoint < state.LastGameUninstall?.UninstallDetails.UpdateTime)
    {
      if (state.LastGameUninstall?.Failed is { } gameUninstallFailure
          && IsDataWipeReason(gameUninstallFailure.Reason))
      {
        maxTimepoint = state.LastGameUninstall.UninstallDetails.UpdateTime;
        failure = gameUninstallFailure;
        outputUserAction = TriggeringUserAction.GameUninstall;
      }
    }

    // maxTimepoint stays at its default only when no data-wipe failure was found, and failure is
    // set whenever maxTimepoint moves, so a non-null result always carries a failure.
    return default(DateTimeOffset) == maxTimepoint ? null :
        new(FailedInteraction: failure!, UserAction: outputUserAction, UpdateTime: maxTimepoint);
  }

  /// <summary>
  /// Checks if the <see cref="InteractionFailureReason"/> is caused by data wipe.
  /// </summary>
  private static bool IsDataWipeReason(InteractionFailureReason? reason) =>
      reason is InteractionFailureReason.VmWriteFailure
          or InteractionFailureReason.VmExecFailure
          or InteractionFailureReason.OverlayfsModificationDetected;

  /// <summary>
  /// Maps a nullable <see cref="InteractionFailureReason"/> to a
  /// <see cref="RecoveryTriggerCause"/>.
  /// </summary>
  /// <param name="reason">The failure reason, may be null.</param>
  /// <returns>The corresponding RecoveryTriggerCause.</returns>
  private static RecoveryTriggerCause ToRecoveryTriggerCause(
      InteractionFailureReason? reason)
  {
    // Unknown only arises for a reason outside the three data-wipe reasons; if passed on, both
    // cause mappings above would throw for it.
    return reason switch
    {
      InteractionFailureReason.OverlayfsModificationDetected
          => RecoveryTriggerCause.ModificationDetected,
      InteractionFailureReason.VmWriteFailure
          => RecoveryTriggerCause.JornalingFailure,
      InteractionFailureReason.VmExecFailure
          => RecoveryTriggerCause.AppUpdateRestricted,
      _ => RecoveryTriggerCause.Unknown,
    };
  }
}
