/*
 * Watches for app crashes and for emulator crashes during gameplay, and shows the user a dialog
 * for each. Once the phenotype flags controller is active, HandleCrashesAsync subscribes to the
 * guest-events crash event and, when an app session module is given, to its emulator-crash event.
 * It holds these subscriptions until its token is cancelled. Each crash starts a task that is
 * stored in a field, and the test interface exposes that task. When the GPU driver nudge level is
 * above Outdated, a driver-update dialog may replace the generic crash dialog. It is skipped if a
 * flag disables it or the user has already cancelled that nudge five times, and the count is kept
 * per nudge id in persisted state.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.GpuDriverNudges;
using Google.Hpe.Service.GuestEvents;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppSession
{
    public class GameplayCrashModule : Module<EmulatorCompatible>, IGameplayCrashModuleTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Packages whose app-crash dialog is suppressed, but only while multi-window is enabled.
        /// </summary>
        private HashSet<string> SuppressedLaunchErrorPackages { get; } = new()
        {
            "com.devsisters.toa",
        };

        /// <summary>
        /// The maximum number of times a user can cancel the same gpu driver nudge before we stop showing it.
        /// </summary>
        private const int MaxGpuNudgeDismissals = 5;

        private readonly IDialogService _dialogService;
        private readonly IGuestEventsModule _guestEventsModule;
        private readonly IGpuDriverNudgesModule _gpuDriverNudgesModule;
        /// <summary>
        /// Optional. When it is null, no emulator-crash handler is attached and the multi-window
        /// test in HandleGameCrashAsync is false.
        /// </summary>
        private readonly IAppSessionModule? _appSessionModule;
        private readonly IRecorderModule _recorderModule;
        private readonly IDataStore _dataStore;
        /// <summary>
        /// Set by GetAndSet in HandleGameCrashAsync. An app crash that arrives while it is true
        /// gets no dialog at all.
        /// </summary>
        private AtomicBoolean _crashDialogShowing;
        /// <summary>
        /// Both task fields start completed, so the test interface returns a valid task before any
        /// crash. Each new crash overwrites the field.
        /// </summary>
        private Task _appCrashedTask = Task.CompletedTask;
        private Task _emulatorCrashDuringGameplayTask = Task.CompletedTask;

        public GameplayCrashModule(
            IDialogService dialogServiceRef,
            IGuestEventsModule guestEventsModuleRef,
            IPhenotypeModule phenotypeModule,
            IGpuDriverNudgesModule gpuDriverNudgesModuleRef,
            IRecorderModule recorderModuleRef,
            IDataStore dataStoreRef,
            IAppSessionModule? appSessionModuleRef = null)
            : base()
        {
            _dialogService = dialogServiceRef.NotNull();
            _guestEventsModule = guestEventsModuleRef.NotNull();
            // Only checked here and used once below to start crash handling; it is not stored.
            phenotypeModule.NotNull();
            _gpuDriverNudgesModule = gpuDriverNudgesModuleRef.NotNull();
            _recorderModule = recorderModuleRef.NotNull();
            _dataStore = dataStoreRef.NotNull();
            _appSessionModule = appSessionModuleRef;

            // HandleCrashesAsync runs with the active flags controller and a token, and the crash
            // handlers capture both.
            this.WhenActive(phenotypeModule.FlagsController).AsyncCall(HandleCrashesAsync);
        }

        private async Task HandleCrashesAsync(IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct)
        {
            // The handlers are local functions, so the finally block can remove the same delegate
            // instances it added.
            void HandleAppCrashed(object? sender, IGuestEventsModule.AppCrashedArgs args)
            {
                _appCrashedTask = HandleGameCrashAsync(args.PackageName, phenotypeFlagsController, ct);
            }

            void HandleEmulatorCrashDuringGameplay(object? sender, EmulatorCrashDuringGameplayArgs args)
            {
                _emulatorCrashDuringGameplayTask = HandleEmulatorCrashDuringGameplayAsync(args, phenotypeFlagsController, ct);
            }

            _guestEventsModule.AppCrashed += HandleAppCrashed;
            if (_appSessionModule != null)
            {
                _appSessionModule.EmulatorCrashDuringGameplayDetected += HandleEmulatorCrashDuringGameplay;
            }

            try
            {
                // Never completes on its own and only ends when ct is cancelled. The finally block
                // then detaches both handlers, so crashes are no longer handled after that.
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            }
            finally
            {
                _guestEventsModule.AppCrashed -= HandleAppCrashed;
                if (_appSessionModule != null)
                {
                    _appSessionModule.EmulatorCrashDuringGameplayDetected -= HandleEmulatorCrashDuringGameplay;
                }
            }
        }

        Task IGameplayCrashModuleTestInterface.AppCrashedTask => _appCrashedTask;
        Task IGameplayCrashModuleTestInterface.EmulatorCrashDuringGameplayTask => _emulatorCrashDuringGameplayTask;

        private async Task HandleGameCrashAsync(string packageName, IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct)
        {
            // GetAndSet returns the old value. The first caller sees false and goes on, while any
            // caller that arrives while it is set sees true and returns.
            if (!_crashDialogShowing.GetAndSet(true))
            {
                try
                {
                    // Nudge levels above Outdated get the driver dialog instead. If the nudge is
                    // disabled, capped or not taken, the crash is handled as any other below.
                    if (_gpuDriverNudgesModule.ObservableState.GetCurrentState().NudgeLevel > GpuDriverNudgesState.Types.NudgeLevel.Outdated &&
                        await ShowGpuDriverNudgeDialogAsync(phenotypeFlagsController, ct))
                    {
                        // The driver dialog was shown in place of the crash dialog.
                    }
                    else if (_appSessionModule?.ObservableAppSessionModuleState.GetCurrentState().IsMultiWindowEnabled == true &&
                        SuppressedLaunchErrorPackages.Contains(packageName))
                    {
                        _log.Warn($"app crashed, but suppressing error dialog for {packageName}");
                    }
                    else
                    {
                        await _dialogService.ShowThemedDialogAsync(new DialogModel
                        {
                            Header = StringResources.GameCrashErrorText,
                            Body = StringResources.TryAgainErrorText,
                            PrimaryAction = StringResources.GenericYesButtonText,
                        }, ct);
                    }
                }
                finally
                {
                    // This is in a finally block, so an exception or cancellation above still
                    // clears the flag and later crash dialogs can be shown.
                    _crashDialogShowing.Value = false;
                }
            }
        }

        /// <summary>
        /// Makes the same nudge attempt as an app crash and shows the generic crash dialog when the
        /// nudge is not taken. That dialog gets CancellationToken.None, so it is not tied to ct.
        /// </summary>
        private async Task HandleEmulatorCrashDuringGameplayAsync(EmulatorCrashDuringGameplayArgs args, IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct)
        {
            if (_gpuDriverNudgesModule.ObservableState.GetCurrentState().NudgeLevel > GpuDriverNudgesState.Types.NudgeLevel.Outdated)
            {
                if (await ShowGpuDriverNudgeDialogAsync(phenotypeFlagsController, ct))
                {
                    return;
                }
            }

            await _dialogService.ShowThemedDialogAsync(new DialogModel
            {
                Header = StringResources.GameCrashErrorText,
                Body = StringResources.TryAgainErrorText,
                PrimaryAction = StringResources.GenericYesButtonText,
            }, CancellationToken.None);
        }

        /// <returns>
        /// true if a gpu driver nudge notification was shown.
        /// </returns>
        private async Task<bool> ShowGpuDriverNudgeDialogAsync(IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct)
        {
            // check and see if this feature has been disabled
            if (!phenotypeFlagsController.Flags.GraphicsDriverNudgesFeature.EnableOnCrashNotificationForOutdatedDrivers)
            {
                // With the flag off, returns false and the caller shows the generic crash dialog.
                _log.Info($"Skipping gpu driver nudge: phenotype flag disabled");
                return false;
            }

            // check if the last state that we alerted on is stale and hasn't been cancelled too many times
            PersistentGameplayCrashState persistentGameplayCrashState = _dataStore.Load<PersistentGameplayCrashState>();
            GpuDriverNudgesState gpuDriverNudgesState = _gpuDriverNudgesModule.ObservableState.GetCurrentState();
            // If the id has no entry, nudgeCount is 0. For example, a stored count of 5 returns
            // false with no dialog, while 4 still shows it.
            if (persistentGameplayCrashState.CancelledStaleGpuDriverNotifications.TryGetValue(gpuDriverNudgesState.UniqueId, out int nudgeCount) &&
                nudgeCount >= MaxGpuNudgeDismissals)
            {
                return false;
            }

            // try and notify user of graphics driver issue
            string vendor = gpuDriverNudgesState.GpuVendor;
            string driverVersion = gpuDriverNudgesState.GpuDriverVersionDisplayFormat;
            string bodyText;

            // The two verified levels put the driver version into their text, and every other
            // level uses the generic text. The vendor name is filled in for all of them below.
            switch (gpuDriverNudgesState.NudgeLevel)
            {
                case GpuDriverNudgesState.Types.NudgeLevel.VerifiedLatest:
                    bodyText = StringResources.GraphicsDriverUnstableCauseCrashesText.Replace("{DRIVER_VERSION}", driverVersion);
                    break;
                case GpuDriverNudgesState.Types.NudgeLevel.VerifiedNewerThanLatest:
                    bodyText = StringResources.GraphicsDriverLatestCauseCrashesText.Replace("{DRIVER_VERSION}", driverVersion);
                    break;
                default:
                    bodyText = StringResources.GraphicsDriversCauseCrashesText;
                    break;
            }

            string body = bodyText.Replace("{VENDOR_NAME}", vendor);
            _log.Info($"Notifying user of gpu driver issue.");
            var dialogModel = new DialogModel
            {
                Header = StringResources.UpdateGraphicsDriversHeaderText,
                Body = body,
                PrimaryAction = StringResources.DialogGetStartedText,
                SecondaryAction = StringResources.DialogCancelText,
            };
            DialogOutcome outcome = await _dialogService.ShowThemedDialogAsync(dialogModel, ct);

            // Every outcome, whichever button was pressed, is recorded as its raw enum value.
            _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.GpuDriverNudgeOutcome,
                (long)outcome
            );

            // Button1 is the primary "Get Started" action. Returning true tells the caller to skip
            // the generic crash dialog.
            if (outcome == DialogOutcome.Button1)
            {
                _log.Info("User selected \"Get Started\", launching help url.");
                _gpuDriverNudgesModule.LaunchHelpUrl();
                return true;
            }

            // For Button2, the count for this nudge id goes up by one, for example from 2 to 3,
            // and is saved. The method still returns false, so the generic crash dialog follows.
            if (outcome == DialogOutcome.Button2)
            {
                _log.Info("User selected \"Cancel\"");

                // has already been cancelled stale notifications, increment
                persistentGameplayCrashState.CancelledStaleGpuDriverNotifications[gpuDriverNudgesState.UniqueId] = nudgeCount + 1;
                // if this has never happened before, this will be zero and we will create a new entry in the dictionary
                await _dataStore.SaveAsync(persistentGameplayCrashState);
            }

            return false;
        }
    }
}
