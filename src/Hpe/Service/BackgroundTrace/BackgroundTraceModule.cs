/*
 * Exposes the background trace controller as a scoped service: the constructor null-checks its
 * three dependencies, then builds the controller by passing the phenotype flags controller and the
 * user-settings controller to the factory's Create, and provides it under its interface.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.BackgroundTrace {
  public class BackgroundTraceModule : Module<EmulatorCompatible>, IBackgroundTraceModule {
    public BackgroundTraceModule(
        IPhenotypeModule phenotypeModule,
        IUserSettingsModule userSettingsModule,
        BackgroundTraceController.Factory backgroundTraceControllerFactory) {
      phenotypeModule.NotNull();
      userSettingsModule.NotNull();
      backgroundTraceControllerFactory.NotNull();

      Controller = WhenActive(phenotypeModule.FlagsController, userSettingsModule.Controller)
          .Hosting(backgroundTraceControllerFactory.Create)
          .BlockingProvide<IBackgroundTraceController>(c => c);
    }

    public Scoped<IBackgroundTraceController> Controller {
      get;
    }
  }
}
