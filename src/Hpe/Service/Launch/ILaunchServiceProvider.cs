using Google.Hpe.Scoping.BssStages;
using Jab;

namespace Google.Hpe.Service.Launch
{
    /// <summary>
    /// Registrations of the launch path that need no WPF object (those stand in <see cref="IWpfServiceProvider"/>).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(App))]
    [Singleton(typeof(CrashMonitor))]
    [Singleton(typeof(ICommandDispatcher), typeof(CommandDispatcher))]
    [Singleton(typeof(UserAppDataDirectoryChecker))]
    [Singleton(typeof(IUninstallModeRunner), typeof(CommonUninstallModeRunner))]
    [Transient(typeof(IEagerService<Runnable>), typeof(BootstrapperLogBackupEagerService))]
    [Transient(typeof(EagerServices<>))]
    [Transient(typeof(StagePreconditions<>))]
    public interface ILaunchServiceProvider
    {
    }
}
