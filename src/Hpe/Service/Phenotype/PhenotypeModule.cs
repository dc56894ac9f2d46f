using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;

namespace Google.Hpe.Service.Phenotype
{
    /// <summary>
    /// The experiment flags module: fetches the flags once the program runs and hands out their checkouts while
    /// it is active.
    /// </summary>
    public sealed class PhenotypeModule : Module<Runnable>, IPhenotypeModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly PhenotypeFlagsController _flagsController;
        private readonly IPhenotypeFlagsOverrides _overrides;
        private readonly TaskCompletionSource<IPhenotypeModule.InitialSyncAttemptOutcome> _initialSync =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <param name="overrides">The local overrides of the flags.</param>
        public PhenotypeModule(IPhenotypeFlagsOverrides overrides)
        {
            _overrides = Require.NotNull(overrides);
            _flagsController = new PhenotypeFlagsController(overrides);
            // Handed out once the first fetch has put the served flags and the overrides in force.
            FlagsController = WhenActive().After(ct => _initialSync.Task.WaitAsync(ct))
                .JustProvide<IPhenotypeFlagsController>(_flagsController);
            Controller = WhenActive().After(ct => _initialSync.Task.WaitAsync(ct))
                .JustProvide<IPhenotypeController>(_flagsController);
            WhenActive().AsyncCall(ct => Task.Run(() =>
            {
                var outcome = _flagsController.FetchAndRefresh()
                    ? IPhenotypeModule.InitialSyncAttemptOutcome.Succeeded
                    : IPhenotypeModule.InitialSyncAttemptOutcome.Failed;
                _log.Info($"initial flags fetch: {outcome}.");
                _initialSync.TrySetResult(outcome);
            }, ct));
        }

        /// <inheritdoc />
        public Scoped<IPhenotypeFlagsController> FlagsController { get; }

        /// <inheritdoc />
        public Scoped<IPhenotypeController> Controller { get; }

        /// <inheritdoc />
        public bool WasLaunchedWithOverrides => _overrides.HasOverridesFile;

        /// <summary>Two seconds: the fetch reads only local files.</summary>
        public TimeSpan DefaultInitialSyncTimeout => TimeSpan.FromSeconds(2);

        /// <inheritdoc />
        public Task<IPhenotypeModule.InitialSyncAttemptOutcome> BestEffortWaitForInitialSyncAsync(
            CancellationToken cancellationToken) =>
            _initialSync.Task.WaitAsync(cancellationToken);

        /// <summary>Shows the flags in force (their JSON form) in a message box.</summary>
        public void ShowDebugScreen()
        {
            MessageBox.Show(
                new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true))
                    .Format(_flagsController.Flags),
                "Experiment flags");
        }
    }
}
