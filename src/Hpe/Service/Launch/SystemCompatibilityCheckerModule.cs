using Google.Play.Games.DIUtils;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.UI;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Launch

{
    /// <summary>
    /// Runs the startup compatibility check inside the Runnable scope and reruns it loudly once the
    /// Visible stage starts if the last run was quiet.
    /// </summary>
    public sealed class SystemCompatibilityCheckerModule :
        Module<Runnable>, IEagerService<Visible>
    {
        /// <summary>
        /// Constructs a new instance of the <see cref="SystemCompatibilityCheckerModule"/> type.
        /// </summary>
        public SystemCompatibilityCheckerModule(
            ISystemCompatibilityModule systemCompatibilityModule,
            IBattlestarEnvironment battlestarEnvironment,
            IDialogService dialogService,
            IExitService exitService,
            IStageManager stageManager,
            IResolvable<StagePreconditions<EmulatorCompatible>> emulatorCompatiblePreconditions)
        {
            _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _dialogService = Require.NotNull(dialogService);
            _exitService = Require.NotNull(exitService);
            _stageManager = Require.NotNull(stageManager);
            _emulatorCompatiblePreconditions = Require.NotNull(emulatorCompatiblePreconditions);
        }

        public async Task<bool> CheckSystemCompatibilityAsync(bool quiet)
        {
            // Recorded so that Start knows whether the user has already seen any error dialog.
            _lastCheckWasQuiet = quiet;
            // A quiet check also turns off the module's logging.
            _systemCompatibilityModule.IsLoggingEnabled = !quiet;

            try {
                return await WhenActive(_systemCompatibilityModule.GetController())
                    .AsyncReturn((c, _) => CheckSystemCompatibilityImplAsync(c, quiet));
            } catch (ScopeInvalidatedException e) when (e.FindInvalidationReason() is AppShutdownReason or AppCrashingReason) {
                // Windows doesn't always say exactly why it's shutting us down.
                // Actually, if it sent this process an explicit request to terminate gracefully, we would
                // be handling that with AppShutdownReason. When Windows shuts us down unexpectedly, however,
                // sometimes we see the AppCrashingReason placed by BootstrapperSessionControl by means of
                // ScopeHost's 'crash/stop requested' timeout. Returning false when encountering a severe scope
                // invalidation presumably allows Bootstrapper to crash, hopefully with Windows getting the message...
                return false;
            }
        }

        // We don't check compatibility when the ScopeHost comes up, but rather (in release builds)
        // when the tray icon becomes visible.
        void IEagerService<Visible>.Start()
        {
            // Only a quiet earlier check is repeated; if no check has run yet the flag is false
            // and nothing is started here.
            if (_lastCheckWasQuiet) {
                // The task is handed to BackgroundOperations rather than awaited, so Start returns
                // immediately.
                _ = BackgroundOperations.Add(CheckSystemCompatibilityAsync(quiet: false));
            }
        }

        public async Task WaitUntilAnalysisLoggingCompletesAsync()
        {
            try {
                await WhenActive(_systemCompatibilityModule.GetController())
                    .AsyncCall((c, _) => c.WaitUntilAnalysisLoggingCompletesAsync());
            } catch (ScopeInvalidatedException e) when (e.FindInvalidationReason() is AppShutdownReason or AppCrashingReason) {
                // ScopeHost is going away, nothing we can wait for.
                // See comment in CheckSystemCompatibilityAsync() regarding why we don't rethrow
                // (actually, this is just logging, no really analogous reason for not rethrowing here).
            }
        }

        private async Task<bool> CheckSystemCompatibilityImplAsync(ISystemCompatibilityController controller, bool quiet)
        {
            // The full compatibility analysis runs only when the launch check passed; otherwise
            // the launch failure result is kept.
            var result = await controller.CheckCanLaunchAsync();
            if (result.IsSuccessful()) {
                result = await controller.CheckCompatibilityAsync(origin:
                    ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin.PreLaunch);
            }

            // Virtualization-disabled blockers are turned into success before the hypervisor step,
            // so they never cause an exit.
            if (result.IsVirtualizationStartupBlocker()) {
                _log.Info("Suppressing virtualization-disabled startup blockers");
                result = SystemCompatibilityResult.Success;
            }

            if (result.RequestsEnableHypervisor()) {
                // With delayed checks enabled the hypervisor request is treated as success and
                // left for later.
                if (_battlestarEnvironment.EnableDelayedCompatibilityCheck) {
                    _log.Info("Not enabling hypervisor on startup, as delayed compatibility checks are enabled");
                    result = SystemCompatibilityResult.Success;
                } else {
                    result = await controller.EnableHypervisorAsync(result);
                }
            }

            // A hypervisor just turned on runs once Windows restarts: the restart is offered, and the program goes on
            // when the user declines it.
            if (result.RequiresRestart()) {
                await controller.AskAndTryRestartAsync(result,
                    reason => _exitService.ExitApp(IExitService.ExitType.RestartHypervisorNeeded, reason));
                return !_exitService.ExitAppCalled;
            }

            // A failure here shows the error unless quiet, then exits; quiet runs exit with the
            // Quiet type instead of blocking the launcher.
            if (!result.IsSuccessful()) {
                var reason = result.IncompatibilityReason;
                _log.Fatal($"System is not compatible; reason: {reason}; exiting");
                if (!quiet) {
                    await result.ShowErrorAsync(_dialogService);
                }
                _exitService.ExitApp(
                    quiet ? IExitService.ExitType.Quiet : IExitService.ExitType.LauncherBlocking,
                    ServiceExitReason.TestModeIncompatible);
                return false;
            }

            // On dev, emulator needs adb and as user is using the Dev tray icon it is safe that the tray icon is in Repaired state.
            // The final state of the tray icon will look visually correct.
            // On Non-Dev, emulator needs adb which might not be the case. It should not show the repaired state
            // when there is nothing to repair. Check for emulator compatibility and then Refresh the tray icon.
            if (!_battlestarEnvironment.IsDev) {
                // Fire-and-forget: the true result is returned without waiting for the Visible
                // stage or the emulator preconditions.
                _ = CheckEmulatorBasedCompatibilityAsync();
                async Task CheckEmulatorBasedCompatibilityAsync() {
                    // Both waits use the module shutdown token, so shutting the module down ends
                    // the wait.
                    await _stageManager.WaitUntilVisibleAsync(ModuleShutdownToken);
                    // The preconditions are resolved only at this point, after the tray icon is
                    // visible, not at construction.
                    await _emulatorCompatiblePreconditions.Resolve().WaitAsync(ModuleShutdownToken);
                    _stageManager.EnsureEmulatorCompatible();
                }
            }

            return true;
        }

        private readonly ISystemCompatibilityModule _systemCompatibilityModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IDialogService _dialogService;
        private readonly IExitService _exitService;
        private readonly IStageManager _stageManager;
        private readonly IResolvable<StagePreconditions<EmulatorCompatible>> _emulatorCompatiblePreconditions;
        private bool _lastCheckWasQuiet = false;

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
