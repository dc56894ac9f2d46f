/*
 * Provides the background trace upload controller as a scoped service in the Runnable stage and
 * flushes any cached traces at startup. The controller is built from the flags and user-settings
 * controllers. Its upload state is loaded by InitializeBackgroundTraceUploadStateAsync in the
 * After step, which is chained ahead of BlockingProvide. Start adds InitiateFlushAsync to the
 * background operations; it waits for the controller and then calls FlushCachedTracesAsync.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.BackgroundTrace {
  public class BackgroundTraceUploadModule : Module<Runnable>, IBackgroundTraceUploadModule,
      IEagerService<Runnable> {
    public BackgroundTraceUploadModule(
        IPhenotypeModule phenotypeModule,
        IUserSettingsModule userSettingsModule,
        BackgroundTraceUploadController.Factory backgroundTraceUploadControllerFactory) {
      phenotypeModule.NotNull();
      userSettingsModule.NotNull();
      backgroundTraceUploadControllerFactory.NotNull();

      Controller = WhenActive(phenotypeModule.FlagsController, userSettingsModule.Controller)
          .Hosting(backgroundTraceUploadControllerFactory.Create)
          .After((c, ct) => c.InitializeBackgroundTraceUploadStateAsync(ct))
          .BlockingProvide<IBackgroundTraceUploadController>(c => c);
    }

    void IEagerService<Runnable>.Start() {
      // Clear up any backlog of cached background traces.
      BackgroundOperations.Add(InitiateFlushAsync());
    }

    public async Task InitiateFlushAsync() {
      await WhenActive(Controller).AsyncCall((c, _) => c.FlushCachedTracesAsync());
    }

    public Scoped<IBackgroundTraceUploadController> Controller {
      get;
    }
  }
}
