using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service
{
    public class App
    {
        private readonly LaunchArgs _launchArgs;
        private readonly IExitService _exitService;
        private readonly IRecorderModule _recorderModule;
        private readonly BssStartTime _bssStartTime;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly IStageManager _stageManager;

        private static readonly Logger _log = Logger.ForEnclosingType();

        public App(
            LaunchArgs launchArgs,
            IExitService exitService,
            BssStartTime bssStartTime,
            IRecorderModule recorderModule,
            ICommandDispatcher commandDispatcher,
            IStageManager stageManager)
        {
            _launchArgs = Require.NotNull(launchArgs);
            _exitService = Require.NotNull(exitService);
            _bssStartTime = Require.NotNull(bssStartTime);
            _recorderModule = Require.NotNull(recorderModule);
            _commandDispatcher = Require.NotNull(commandDispatcher);
            _stageManager = Require.NotNull(stageManager);
        }

        public void OnStartup()
        {
            ProcessLaunchArgs(_launchArgs);

            long msSinceStart = _bssStartTime.GetTimeSinceStartMs();
            BssProgramStage desiredPostStartupStage = _stageManager.CurrentStageToEventDescriptor();
            // Tray or silent launches show no UI, so the reported stage is lowered to utility
            // modules to avoid a warning about incomplete UI resources.
            if (desiredPostStartupStage == BssProgramStage.BATTLESTAR_STARTUP_STAGE_PREPARE_PHASE_UI_RESOURCES &&
                _launchArgs.IsTrayOrSilent)
            {
                // This avoids the needless warning about PrepareUiResources being incomplete for a device which
                // will not display UI resources in the foreseeable future; the desired stage will, nevertheless be
                // baked onto the relevant event descriptors.
                desiredPostStartupStage = BssProgramStage.BATTLESTAR_STARTUP_STAGE_PREPARE_PHASE_UTILITY_MODULES;
            }

            // The elapsed time is measured after launch arguments are dispatched, so it includes
            // that work.
            _log.Info($"Started in {msSinceStart} ms with post-startup stage {desiredPostStartupStage}.");

            _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.BattlestarStartup, (long)desiredPostStartupStage, msSinceStart);
        }

        /// <summary>
        /// Process additional launch arguments, e.g., if app was launched with "--exit".
        /// </summary>
        public void OnNewInstance(LaunchArgs launchArgs)
        {
            ProcessLaunchArgs(launchArgs);
        }

        private void ProcessLaunchArgs(LaunchArgs launchArgs)
        {
            // Dispatched through the stage manager so argument handling runs in the order and
            // context it controls, both at startup and for later instances.
            _stageManager.Dispatch(OnProcessLaunchArgs, launchArgs);
        }
        
        private void OnProcessLaunchArgs(LaunchArgs launchArgs)
        {
            _log.Info($"Processing command line: [{launchArgs.CommandLine}]");

            // An exit request stops all further command handling; the uninstall exit is started
            // without waiting for it.
            if (launchArgs.IsExit)
            {
                // If we are being told to allow the Battlestar process to shut down, don't process any additional
                // command line arguments; just wait around to be uninstalled.
                _ = _exitService.ExitAppForUninstallAsync(UninstallStages.UninstallPackages);
                return;
            }

            _commandDispatcher.DispatchCommand(launchArgs, _stageManager);
        }
    }
}
