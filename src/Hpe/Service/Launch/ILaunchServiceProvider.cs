using Google.Hpe.Scoping.BssStages;
using Jab;

namespace Google.Hpe.Service.Launch
{
    /// <summary>
    /// Registrations of the launch path that need no WPF object (those stand in <see cref="IWpfServiceProvider"/>); the
    /// applicator's result of an update is recorded once, as the <see cref="Runnable"/> stage starts.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(App))]
    [Singleton(typeof(CrashMonitor))]
    [Singleton(typeof(ICommandDispatcher), typeof(CommandDispatcher))]
    [Singleton(typeof(UserAppDataDirectoryChecker))]
    [Singleton(typeof(IUninstallModeRunner), typeof(CommonUninstallModeRunner))]
    [Transient(typeof(IEagerService<Runnable>), typeof(BootstrapperLogBackupEagerService))]
    [Singleton(typeof(ApplicatorLoggingHelper))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, ApplicatorLoggingHelper>))]
    [Transient(typeof(EagerServices<>))]
    [Transient(typeof(StagePreconditions<>))]
    public interface ILaunchServiceProvider
    {
    }
}
