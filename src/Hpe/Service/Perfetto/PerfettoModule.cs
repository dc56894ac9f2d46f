/*
 * Sets up Perfetto tracing once the phenotype flags controller becomes active, but only when the
 * EnableBssTracing flag is on. The setup runs on a thread-pool task, so loading the native trace
 * library from the environment's DLL path does not block the caller. Initialize with the system
 * backend is called only after a successful load; a failed load just logs an error. Every
 * exception during setup is caught and logged, so tracing problems are never passed to the module
 * system.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Perfetto;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Perfetto {
    public class PerfettoModule : Module<Runnable> {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IPerfettoTrace _perfettoTrace;

        public PerfettoModule(
            IPerfettoTrace perfettoTrace,
            IBattlestarEnvironment battlestarEnvironment,
            IPhenotypeModule phenotypeModule) {
            this._perfettoTrace = Require.NotNull(perfettoTrace);
            this._battlestarEnvironment = battlestarEnvironment;
            Require.NotNull(phenotypeModule);
            this.WhenActive(phenotypeModule.FlagsController)
                .AsyncCall(TraceSetUpAsync);
        }

        private Task TraceSetUpAsync(IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct) {
            // The token can only stop the task from starting; once setup is running it does not
            // check the token.
            return Task.Run(() => TraceSetUpInBackground(phenotypeFlagsController), ct);
        }

        private void TraceSetUpInBackground(IPhenotypeFlagsController phenotypeFlagsController) {
            try {
                bool PerfettoEnabled =
                    phenotypeFlagsController.Flags.PerfettoFeature.EnableBssTracing;
                if (PerfettoEnabled) {
                    bool succeeded = this._perfettoTrace.LoadTraceLib(this._battlestarEnvironment.CPerfettoDllPath);
                    if (succeeded) {
                        this._perfettoTrace.Initialize(PerfettoInterop.BackendType.kSystemBackend);
                    } else {
                        _log.Error($"Perfetto trace library not available.");
                    }
                }
            } catch (Exception e) {
                _log.Error($"Failed to initialize Perfetto tracing: {e}");
            }
        }
    }
}
