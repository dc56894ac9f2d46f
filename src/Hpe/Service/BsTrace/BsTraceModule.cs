/*
 * Hosts a BsTraceController while the module is active and provides it only if tracing is enabled,
 * starting its connection before handing it out. Enablement needs the BsTrace executable on disk
 * plus one of these: internal settings on, the force setting, or the remote trace-collection flag.
 */
using System.IO;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Properties;
using Google.Play.Games.Ipc;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.BsTrace
{
    public class BsTraceModule : Module<EmulatorCompatible>, IBsTraceModule
    {
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        public Scoped<IBsTraceController> BsTraceController { get; }

        public BsTraceModule(
            IJobObject jobObject,
            INamedPipeService namedPipeService,
            IPhenotypeModule phenotypeModule,
            IBattlestarEnvironment battlestarEnvironment)
            : base()
        {
            Require.NotNull(jobObject);
            Require.NotNull(namedPipeService);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);

            // The job object and pipe service are captured by this factory instead of being kept
            // in fields.
            BsTraceController = WhenActive().Hosting(() => new BsTraceController(jobObject, namedPipeService))
                .AsyncProvide<IBsTraceController>(async (c, ct) =>
                {
                    // Throwing aborts the provision, so no controller is offered while tracing is
                    // disabled.
                    if (!await IsEnabledAsync())
                    {
                        throw new ScopeOperationAbortedException();
                    }

                    c.ConnectAsync();
                    return c;
                });
        }

        /// <summary>
        /// Because &amp;&amp; and || short-circuit, the flags controller is awaited only when the
        /// file exists and neither local switch is on.
        /// </summary>
        private async Task<bool> IsEnabledAsync() =>
            File.Exists(BsTraceSettings.Default.BsTraceExecutable) &&
            (_battlestarEnvironment.IsInternalSettingsOn || BsTraceSettings.Default.ForceEnableBsTrace ||
             await WhenActive(_phenotypeModule.FlagsController)
                 .BlockingReturn(f => f.Flags.FeedbackFeature.EnableTraceCollection));
    }
}
