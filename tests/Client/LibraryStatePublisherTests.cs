using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

/// <summary>
/// The client's library view is its active instance's libraries: the Android library's installed apps and the installs
/// and updates in progress, and its PC game library; not another instance's, and nothing while the instance is unknown.
/// </summary>
public class LibraryStatePublisherTests
{
    [Fact]
    public void PublishesTheActiveInstancesLibrariesOnly()
    {
        var instances = new InstancesModuleState();
        var libraries = new AppLibraryModuleState();
        var pcGameLibraries = new PcGameLibraryModuleState();
        foreach (var (instance, library, installed, installing) in new[] { ("i1", "l1", "a.one", "a.two"), ("i2", "l2", "b.one", "b.two") })
        {
            instances.Instances.Add(instance, new InstanceState
            {
                InstanceId = new InstanceId(instance),
                Associations = new InstanceAssociations
                    { AppLibraryId = new AppLibraryId(library), PcGameLibraryId = new PcGameLibraryId("pc-" + library) },
            });
            var pcGames = new PcGameLibraryState { LibraryId = new PcGameLibraryId("pc-" + library) };
            pcGames.PcGames.Add("pc." + installed, new PcGameState { PackageName = "pc." + installed, IsInstallComplete = true });
            pcGameLibraries.PcGameLibraries.Add("pc-" + library, pcGames);
            var state = new AndroidGameLibraryState { LibraryId = new AppLibraryId(library) };
            state.AndroidGames.Add(installed, new SingleApp
            {
                PackageName = installed,
                InstalledApp = new LibraryApp
                {
                    PackageName = installed, Title = installed.ToUpperInvariant(),
                    UpdateState = new() { UpdateSession = new() { Downloading = new() { ProgressPercentage = 10 } } },
                },
            });
            state.AndroidGames.Add(installing, new SingleApp
            {
                PackageName = installing,
                UserInitiatedInstall = new()
                {
                    AndroidInstallSession = new AndroidInstallSession { Downloading = new() { ProgressPercentage = 40 } },
                },
            });
            libraries.AndroidGameLibraries.Add(library, state);
        }

        var published = LibraryStatePublisher.GetLibraryState(new InstanceId("i2"), instances, libraries, pcGameLibraries);
        var app = Assert.Single(published.AndroidApps.InstalledApps);
        Assert.Equal(("b.one", "B.ONE"), (app.PackageName, app.Title));
        Assert.Equal(new[] { ("b.two", 40), ("b.one", 10) }, published.AndroidInstallSessions.InstallSessions
            .Select(session => (session.PackageName, session.Downloading.ProgressPercentage)));
        Assert.True(Assert.Single(published.PcGameLibrary.PcGames, game => game.Key == "pc.b.one").Value.IsInstallComplete);
        Assert.Single(published.PcGameLibrary.PcGames);

        var unknown = LibraryStatePublisher.GetLibraryState(new InstanceId("NO_INSTANCE"), instances, libraries, pcGameLibraries);
        Assert.Empty(unknown.AndroidApps.InstalledApps);
        Assert.Empty(unknown.AndroidInstallSessions.InstallSessions);
        Assert.Empty(unknown.PcGameLibrary.PcGames);
    }
}
