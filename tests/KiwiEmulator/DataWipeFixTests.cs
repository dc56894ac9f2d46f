using System.Diagnostics;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Interaction;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.DataWipeFix;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserData;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

/// <summary>
/// The data wipe fix, from the emulator (the VM stand-in) stopping for a wipe while a game installs, through the
/// container's app library and user interaction module, to what the data wipe dialog (WPF) starts from and the
/// reinstall it ends with.
/// </summary>
[Collection(RemoteServersCollection.Name)]
public class DataWipeFixTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    private readonly RemoteServersStandIn _servers;

    public DataWipeFixTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// Android asks for a data wipe (its misc partition says so as the VM exits) while the foreground account's game
    /// is being installed: the install fails with the wipe's reason, the failure the data wipe module opens its dialog
    /// on, and the library's snapshot holds the installed game, so the dialog is offered; the wipe keeps the installed
    /// games for reinstall, which the recovery then installs again on the restarted emulator.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task ADataWipeStopDuringAnInstall_FailsItForTheDataWipeDialog_AndTheGamesAreReinstalledAfterTheWipe()
    {
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
        }, _servers);
        // The instances module is up before the sign-in, so it makes no instance of its own for the onboarded
        // account (it does for one onboarded before it starts); as the client's controller, the test then uses the
        // account's instance or adds one, never two.
        var instancesModule = provider.GetService<IInstancesModule>();
        var instancesController = await RunningProgram.ActiveAsync(instancesModule.Controller);
        var account = await _servers.SignInAsForegroundAsync(provider);
        if ((await instancesModule.ObservableState.GetCurrentStateAsync(CancellationToken.None)).Instances.Count == 0)
            instancesController.AddInstance(account);
        var instances = await instancesModule.ObservableState
            .WaitUntil(s => s.Instances.Count == 1, CancellationToken.None).WaitAsync(Timeout);
        var library = instances.Instances.Values.Single().Associations.AppLibraryId;
        var emulator = provider.GetService<IEmulatorModule>();
        var controller = await RunningProgram.ActiveAsync(emulator.Controller);
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(Timeout));
        // As the data wipe module holds them.
        var snapshots = provider.GetService<IDataWipeFixStateManager>();
        var interactions = provider.GetService<IUserInteractionModule>();
        var appLibrary = provider.GetService<IAppLibraryModule>();
        var libraryController = await RunningProgram.ActiveAsync(appLibrary.Controller);

        Assert.True(await libraryController.InstallAsync(new InstallGameRequest
            { PackageName = "com.example.kept", AndroidAppLibraryId = library.AsExplicitString() }).WaitAsync(Timeout));
        await WaitUntilAsync(appLibrary, library, "com.example.kept", app => app.InstalledApp != null);

        // The VM hangs while the next install is sent; Android then asks for a wipe and the VM exits.
        var vm = Process.GetProcessById(EmulatorVmStandIn.LaunchedProcessId(provider));
        Process.Start("kill", $"-STOP {vm.Id}")!.WaitForExit();
        _ = libraryController.InstallAsync(new InstallGameRequest
            { PackageName = "com.example.new", AndroidAppLibraryId = library.AsExplicitString() });
        await WaitUntilAsync(appLibrary, library, "com.example.new",
            app => app.UserInitiatedInstall?.Status == UserInitiatedInstall.Types.Status.RequestedForInstall);
        File.WriteAllText(provider.GetService<IUserDataModule>().ObservableUserDataModuleState.GetCurrentState().MiscImgPath,
            "boot-recovery\nrecovery\n--wipe_data\n");
        vm.Kill();

        var failed = await interactions.UserInteractionStateObservable.WaitUntil(s =>
            s.LastGameInstall?.Failed != null, CancellationToken.None).WaitAsync(Timeout);
        Assert.Equal(("com.example.new", InteractionFailureReason.VmWriteFailure),
            (failed.LastGameInstall.InstallDetails.PackageName, failed.LastGameInstall.Failed.Reason));
        var snapshot = snapshots.GetAppLibrarySnapshot(library);
        Assert.Equal(new[] { "com.example.kept" }, snapshot.InstalledApps.Keys);
        Assert.True(snapshots.HasInstalledGamesInAnyLibrary());

        // The user chooses to reinstall: the recovery flow keeps the games, the data is wiped, and the games are
        // installed again.
        snapshots.SetSnapshotUpdatesPaused(true);
        snapshots.CaptureAndUpdateDataWipeFixState();
        var kept = Assert.Single(snapshots.ObservableDataWipeState.GetCurrentState().GamesBeforeDataWipe[library.AsExplicitString()].AndroidGames);
        Assert.Equal("com.example.kept", kept.PackageName);
        await provider.GetService<IKiwiEmulatorModule>().CleanUpUserDataAsync();
        appLibrary.ResetAndroidLibrary(HostSystemStateWrapper.Types.HostSystemState.DataWipe);
        var requests = snapshots.GetInstallGameRequestsAndUpdateState(new() { "com.example.kept" }, library);
        Assert.Equal(1, await provider.GetService<IGameInstallationManager>().InstallGamesAsync(requests).WaitAsync(Timeout));
        await WaitUntilAsync(appLibrary, library, "com.example.kept", app => app.InstalledApp != null);
        Assert.Empty(snapshots.ObservableDataWipeState.GetCurrentState().GamesBeforeDataWipe);
    }

    /// <summary>
    /// A restart the recovery dialog asked for counts as tried (the dialog then defaults to reinstall) for thirty
    /// seconds, and only within the boot it was asked in.
    /// </summary>
    [Fact]
    public async Task ARestartIsRecentForThirtySecondsWithinTheBootItWasRequestedIn()
    {
        var clock = new ManualClock();
        await using var provider = BssServiceProviderTests.Create(services => services.AddSingleton<IClock>(clock));
        var manager = (IDataWipeFixStateManagerTestInterface)provider.GetService<IDataWipeFixStateManager>();

        Assert.False(manager.WasRestartRequestedRecently());
        manager.SaveLastRestartTime();
        await manager.ProcessAllStateChangesAsync();
        clock.UtcNow += TimeSpan.FromSeconds(29);
        Assert.True(manager.WasRestartRequestedRecently());
        clock.UtcNow += TimeSpan.FromSeconds(2);
        Assert.False(manager.WasRestartRequestedRecently());

        clock.UtcNow -= TimeSpan.FromSeconds(2);
        manager.SetSystemBootTime(clock.UtcNow - TimeSpan.FromSeconds(1));
        Assert.False(manager.WasRestartRequestedRecently());
    }

    /// <summary>The machine's clock, set by the test.</summary>
    private sealed class ManualClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;

        public DateTimeOffset Now => UtcNow;
    }

    private static Task<AppLibraryModuleState> WaitUntilAsync(IAppLibraryModule appLibrary, AppLibraryId library,
        string packageName, Func<SingleApp, bool> condition) =>
        appLibrary.ObservableAppLibraryModuleState.WaitUntil(s =>
                s.AndroidGameLibraries.TryGetValue(library.AsExplicitString(), out var games) &&
                games.AndroidGames.TryGetValue(packageName, out var app) && condition(app),
            CancellationToken.None).WaitAsync(Timeout);
}
