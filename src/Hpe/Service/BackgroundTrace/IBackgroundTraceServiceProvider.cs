/*
 * Registers both background trace modules and the two controller factories as Jab singletons. The
 * nested module also registers the upload module as a transient IEagerService<Runnable>. Its
 * factory method returns the singleton upload module itself, so the eager Start hook runs on the
 * same instance that holds the controller.
 */
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;

namespace Google.Hpe.Service.BackgroundTrace {
  [Jab.Import(typeof(IBackgroundTraceServiceProvider.EagerServiceRegistrations))]
  [Jab.Singleton(typeof(IBackgroundTraceModule), typeof(BackgroundTraceModule))]
  [Jab.Singleton(typeof(IBackgroundTraceUploadModule), typeof(BackgroundTraceUploadModule))]
  [Jab.Singleton(typeof(BackgroundTraceController.Factory))]
  [Jab.Singleton(typeof(BackgroundTraceUploadController.Factory))]
  [Jab.ServiceProviderModule]
  public interface IBackgroundTraceServiceProvider {
    [Jab.ServiceProviderModule]
    [Jab.Transient(
      typeof(IEagerService<Runnable>),
      Factory = nameof(EagerServiceRegistrations.BackgroundTraceUploadAsEagerService))]
    public static class EagerServiceRegistrations {
      public static IEagerService<Runnable> BackgroundTraceUploadAsEagerService(
          IBackgroundTraceUploadModule backgroundTraceUploadModule) => backgroundTraceUploadModule;
    }
  }
}
