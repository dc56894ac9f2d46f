using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.KiwiEmulator.DataWipeFix;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

public class DataWipeFixStateManagerTests
{
    private sealed class ManualClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;

        public DateTimeOffset Now => UtcNow;
    }

    private static readonly string SysLibrary = AppLibraryModuleState.SysUserLibraryId.AsExplicitString();

    private static DataWipeFixStateManager Create(
        IAsyncObservable<AppLibraryModuleState> library, IDataStore dataStore, IClock clock) =>
        new(() => library, CallRecorder.Of<IForegroundAppLibraryQueries>(), () => new HashSet<string> { "a" },
            dataStore, new StatePersister(dataStore), clock);

    private static AppLibraryModuleState Library(params SingleApp[] apps)
    {
        var library = new AndroidGameLibraryState();
        foreach (var app in apps)
        {
            library.AndroidGames[app.PackageName] = app;
        }
        return new AppLibraryModuleState { AndroidGameLibraries = { [SysLibrary] = library } };
    }

    [Fact]
    public async Task TheSnapshotBeforeTheFailureIsKeptForReinstallAndOutlivesARestart()
    {
        var dataStore = new DataStore(Directory.CreateTempSubdirectory().FullName);
        var installed = new SingleApp
        {
            PackageName = "a", InstalledApp = new LibraryApp(), GameMetadata = new GameMetadata { Title = "A" },
        };
        var library = new MutableProtoObservable<AppLibraryModuleState>(Library(
            installed,
            new SingleApp { PackageName = "system", InstalledApp = new LibraryApp { IsSystemApp = true } },
            new SingleApp { PackageName = "b", UserInitiatedInstall = new() { Status = UserInitiatedInstall.Types.Status.Downloading } },
            new SingleApp { PackageName = "c", UserInitiatedUninstall = new() { Status = UserInitiatedUninstall.Types.Status.Uninstalling } }));
        var manager = Create(library, dataStore, new ManualClock());

        // The recovery flow pauses updates, so the wiped library is not taken for the one to restore.
        manager.CaptureAndUpdateDataWipeFixState();
        manager.SetSnapshotUpdatesPaused(true);
        library.Mutate(state => { state.AndroidGameLibraries[SysLibrary].AndroidGames.Remove("a"); return true; });
        manager.CaptureAndUpdateDataWipeFixState();

        var snapshot = manager.GetAppLibrarySnapshot(SysLibrary);
        Assert.Equal(new[] { "a" }, snapshot.InstalledApps.Keys);
        Assert.Equal(new[] { "b" }, snapshot.InstallingPackages);
        Assert.Equal(new[] { "c" }, snapshot.UninstallingPackages);
        Assert.True(manager.HasInstalledGamesInAnyLibrary());
        var game = Assert.Single(manager.ObservableDataWipeState.GetCurrentState().GamesBeforeDataWipe[SysLibrary].AndroidGames);
        Assert.Equal(new StoredAndroidGame { PackageName = "a", Title = "A", IsAppShortcutCreated = true }, game);

        await ((IDataWipeFixStateManagerTestInterface)manager).ProcessAllStateChangesAsync();
        var restarted = Create(library, dataStore, new ManualClock());
        Assert.True(restarted.ObservableDataWipeState.GetCurrentState().GamesBeforeDataWipe.ContainsKey(SysLibrary));

        // Requesting the reinstall ends the offer; the games stay pending until the library reports them.
        var request = Assert.Single(restarted.GetInstallGameRequestsAndUpdateState(new() { "a" }, SysLibrary));
        Assert.Equal(("a", SysLibrary), (request.PackageName, request.AndroidAppLibraryId));
        Assert.Empty(restarted.ObservableDataWipeState.GetCurrentState().GamesBeforeDataWipe);
        Assert.False(restarted.HasInstalledGamesInAnyLibrary());
    }

    [Fact]
    public async Task ARestartIsRecentForThirtySecondsWithinTheBootItWasRequestedIn()
    {
        var clock = new ManualClock();
        var manager = Create(new MutableProtoObservable<AppLibraryModuleState>(Library()),
            new DataStore(Directory.CreateTempSubdirectory().FullName), clock);
        IDataWipeFixStateManagerTestInterface testInterface = manager;

        Assert.False(manager.WasRestartRequestedRecently());
        manager.SaveLastRestartTime();
        await testInterface.ProcessAllStateChangesAsync();
        clock.UtcNow += TimeSpan.FromSeconds(29);
        Assert.True(manager.WasRestartRequestedRecently());

        clock.UtcNow += TimeSpan.FromSeconds(2);
        Assert.False(manager.WasRestartRequestedRecently());

        clock.UtcNow -= TimeSpan.FromSeconds(2);
        testInterface.SetSystemBootTime(clock.UtcNow - TimeSpan.FromSeconds(1));
        Assert.False(manager.WasRestartRequestedRecently());
    }
}
