/*
 * Exposes a SystemUtilizationController tied to the module's active scope and forwards lifecycle
 * stages to it. The constructor checks its four dependencies and registers the controller factory.
 * HandleLifecycleStage then reaches the current controller through that scope instead of a stored
 * instance.
 */
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using static Google.Hpe.Service.Runtime.RuntimeModuleState.Types;

namespace Google.Hpe.Service.SystemUtilization
{
    public class SystemUtilizationModule : Module<Visible>, ISystemUtilizationModule
    {
        public SystemUtilizationModule(IRecorderModule recorderModuleRef, IHardwareInfoModule hardwareInfoModule,
            IBssCrashReporter crashReporter, ProcessPidVerifier pidVerifier)
        {
            Require.NotNull(recorderModuleRef);
            Require.NotNull(hardwareInfoModule);
            Require.NotNull(crashReporter);
            Require.NotNull(pidVerifier);

            // The factory passes the recorder module's GlobalRecorderLogger rather than the module
            // itself. The chain exposes the controller as ISystemUtilizationController and is set
            // to dispose it when invalidated.
            Controller = WhenActive()
                .Hosting(() => new SystemUtilizationController(recorderModuleRef.GlobalRecorderLogger, hardwareInfoModule, crashReporter, pidVerifier))
                .BlockingProvide<ISystemUtilizationController>(c => c)
                .DisposeOnInvalidated();
        }

        public Scoped<ISystemUtilizationController> Controller { get; }
        
        public void HandleLifecycleStage(LifecycleStage lifecycleStage)
        {
            // The stage goes through WhenActive(Controller).BlockingCall, so it reaches whichever
            // controller the active scope hosts, not a stored reference.
            WhenActive(Controller).BlockingCall(c =>
            {
                c.HandleLifecycleStage(lifecycleStage);
            });
        }
    }
}
