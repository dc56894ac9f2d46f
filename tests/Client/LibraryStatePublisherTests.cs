using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

/// <summary>
/// The client's library view is the installed apps of its active instance's Android library: not another instance's,
/// not an app still being installed, and nothing while the instance is unknown.
/// </summary>
public class LibraryStatePublisherTests
{
    [Fact]
    public void PublishesTheInstalledAppsOfTheActiveInstancesLibraryOnly()
    {
        var instances = new InstancesModuleState();
        var libraries = new AppLibraryModuleState();
        foreach (var (instance, library, installed, installing) in new[] { ("i1", "l1", "a.one", "a.two"), ("i2", "l2", "b.one", "b.two") })
        {
            instances.Instances.Add(instance, new InstanceState
            {
                InstanceId = new InstanceId(instance),
                Associations = new InstanceAssociations { AppLibraryId = new AppLibraryId(library) },
            });
            var state = new AndroidGameLibraryState { LibraryId = new AppLibraryId(library) };
            state.AndroidGames.Add(installed, new SingleApp
            {
                PackageName = installed,
                InstalledApp = new LibraryApp { PackageName = installed, Title = installed.ToUpperInvariant() },
            });
            state.AndroidGames.Add(installing, new SingleApp { PackageName = installing, Installing = new() });
            libraries.AndroidGameLibraries.Add(library, state);
        }

        var published = LibraryStatePublisher.GetLibraryState(new InstanceId("i2"), instances, libraries);
        var app = Assert.Single(published.AndroidApps.InstalledApps);
        Assert.Equal(("b.one", "B.ONE"), (app.PackageName, app.Title));

        Assert.Empty(LibraryStatePublisher.GetLibraryState(new InstanceId("NO_INSTANCE"), instances, libraries)
            .AndroidApps.InstalledApps);
    }
}
