using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppLibrary.AndroidAppScopes;
using Google.Hpe.Service.Interaction;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.SystemSettings;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Jab;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Registrations of the app library's services: the PC games' state, the host state the library reports,
    /// and the install and uninstall scopes of an Android game with what they use (the disk space monitor, the
    /// user interaction module, started with the <see cref="Runnable"/> stage, and the download speed
    /// calculators).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAvailableDynastyGamesManager), typeof(AvailableDynastyGamesManager))]
    [Singleton(typeof(Google.Play.Games.Service.PcGameLibrary.Api.Session.IPcGameSessionModule), typeof(Google.Play.Games.Service.PcGameLibrary.Api.Session.PcGameSessionModule))]
    [Singleton(typeof(ICapturedMouseAccelerationAllowList), typeof(CapturedMouseAccelerationAllowList))]
    [Singleton(typeof(IPcGameLibraryUtil), typeof(PcGameLibraryUtil))]
    [Singleton(typeof(PcGameLibraryModuleStateHolder))]
    [Singleton(typeof(IPcGameLibraryStateModule), typeof(PcGameLibraryStateModule))]
    [Singleton(typeof(Google.Play.Games.Service.PcGameLibrary.Impl.Pmi.PmiGameInstaller))]
    [Singleton(typeof(IPcGameLibraryModule), typeof(PcGameLibraryModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IPcGameLibraryModule>))]
    [Singleton(typeof(IAppLibrarySystemState), typeof(AppLibrarySystemState))]
    [Singleton(typeof(IAvailableDiskSpaceMonitor), typeof(AvailableDiskSpaceMonitor))]
    [Singleton(typeof(AndroidGameLibraryUtils))]
    [Singleton(typeof(IUserInteractionModule), typeof(UserInteractionModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IUserInteractionModule>))]
    [Singleton(typeof(IDownloadSpeedCalculator.IFactory), typeof(DownloadSpeedCalculator.Factory))]
    [Singleton(typeof(IAndroidAppSubscopeFactory.IInstallingScopeFactory), typeof(AndroidAppInstallingScope.Factory))]
    [Singleton(typeof(IAndroidAppSubscopeFactory.IUninstallingScopeFactory), typeof(AndroidAppUninstallScope.Factory))]
    [Singleton(typeof(IAndroidAppSubscopeFactory.IInstalledScopeFactory), typeof(AndroidAppInstalledScope.Factory))]
    [Singleton(typeof(IAndroidAppSubscopeFactory.IUpdatingScopeFactory), typeof(AndroidAppUpdatingScope.Factory))]
    [Singleton(typeof(ISingleLibraryAppController.IFactory), typeof(SingleLibraryAppScope.Factory))]
    [Singleton(typeof(IGameLibraryController.IFactory), typeof(AndroidGameLibrary.Factory))]
    [Singleton(typeof(IGameLibraryController.IPcGameLibraryFactory), typeof(PcGameLibrary.Factory))]
    [Singleton(typeof(Google.Play.Games.Service.PcGameLibrary.Api.Session.ISessionTokenResolver.IFactory), typeof(Google.Play.Games.Service.PcGameLibrary.Api.Session.LocalSessionTokenResolver.Factory))]
    [Singleton(typeof(Metrics.IAppLibraryRecorderWrapper.IFactory), typeof(Metrics.AppLibraryRecorderWrapper.Factory))]
    [Singleton(typeof(IAcquisitionResolver), typeof(AcquisitionResolver))]
    [Singleton(typeof(IPcGameWaypointPublisher), typeof(PcGameWaypointPublisher))]
    [Singleton(typeof(IInstallIntentAttributesManager.IFactory), typeof(InstallIntentAttributesManager.Factory))]
    [Singleton(typeof(IAppLibraryModule), typeof(AppLibraryModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IAppLibraryModule>))]
    public interface IAppLibraryServiceProvider
    {
    }
}
