using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class PcGameLibraryStateModuleTests
{
    [Fact]
    public async Task LegacyLibraryWaitsForTheAppLibraryAndFollowsItsState()
    {
        var module = new PcGameLibraryStateModule(new PcGameLibraryModuleStateHolder());
        var legacyTask = module.GetLegacyPcGameLibraryAsync();
        Assert.False(legacyTask.IsCompleted);

        var appLibrary = new MutableProtoObservable<AppLibraryModuleState>(new AppLibraryModuleState
        {
            PcGameLibraryStatus = PcGameLibraryStatus.SettingUp,
            PcGames =
            {
                ["pc.game"] = new PcApp
                {
                    PackageName = "pc.game",
                    UserInitiatedInstall = new UserInitiatedInstall
                    {
                        Status = UserInitiatedInstall.Types.Status.Downloading,
                        PcInstallSession = new PcGameInstallSession { Downloading = new() { ProgressPercentage = 40 } },
                    },
                },
            },
        });
        module.SetAppLibraryObservable(appLibrary);
        var legacy = await legacyTask.WaitAsync(TimeSpan.FromSeconds(5));

        var loaded = await legacy.GetCurrentStateAsync();
        Assert.Equal(PcGameLibraryState.Types.LibraryStatus.Loaded, loaded.LibraryStatus);
        // Being installed: the client sees its download's progress.
        Assert.False(loaded.PcGames["pc.game"].IsInstallComplete);
        Assert.Equal(40, loaded.PcGames["pc.game"].InstallSession.DownloadProgressPercentage);

        // The game installs and the library loads from the server: the launcher's library check and the content
        // sync's status see it.
        appLibrary.Mutate(state =>
        {
            state.PcGameLibraryStatus = PcGameLibraryStatus.Healthy;
            state.PcGames["pc.game"].InstalledGame = new PcLibraryGame { Title = "Game", PlayExeLocation = @"C:\g.exe" };
            return true;
        });
        var updated = await legacy.GetCurrentStateAsync();
        Assert.Equal(PcGameLibraryState.Types.LibraryStatus.Updated, updated.LibraryStatus);
        var game = updated.PcGames["pc.game"];
        Assert.True(game.IsInstallComplete);
        Assert.Equal(PcGameState.PcOperationSessionOneofCase.LibraryChecksComplete, game.PcOperationSessionCase);
        Assert.Equal(@"C:\g.exe", game.Installed.LauncherPath);
    }
}
