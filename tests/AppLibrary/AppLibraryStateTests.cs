using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class AppLibraryStateTests
{
    [Fact]
    public void LibraryStateSurvivesAReopenAndIsFoundByItsLibraryId()
    {
        var userLibraryId = AppLibraryId.DangerousFromAndroidUserToken(AndroidUserToken.FromNewGuid());
        var state = new AppLibraryModuleState();
        state.AndroidGameLibraries[userLibraryId] = new AndroidGameLibraryState
        {
            LibraryId = userLibraryId,
            LastModificationTimestampMs = 20,
        };
        state.AndroidGameLibraries[userLibraryId].AndroidGames["a.game"] =
            new SingleApp { PackageName = "a.game", InstalledApp = new LibraryApp { Title = "Installed title" } };
        state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId] = new AndroidGameLibraryState
        {
            LibraryId = AppLibraryModuleState.SysUserLibraryId,
            LastModificationTimestampMs = 10,
        };

        var reopened = AppLibraryModuleState.Parser.ParseFrom(state.ToByteArray());

        Assert.True(reopened.AndroidGameLibraries.TryGetValue(new AppLibraryId(userLibraryId.AsExplicitString()), out var library));
        Assert.True(library.LibraryId == userLibraryId);
        Assert.Equal("Installed title", library.AndroidGames["a.game"].GetTitle());
        Assert.True(reopened.AndroidGameLibraries.ContainsKey(AppLibraryModuleState.SysUserLibraryId));
        Assert.False(userLibraryId == AppLibraryModuleState.SysUserLibraryId);
        Assert.Equal(20, reopened.GlobalLastModificationTimestampMs());
        Assert.Equal(0, new AppLibraryModuleState().GlobalLastModificationTimestampMs());
    }

    [Fact]
    public void ARequestWithoutLibraryIdIsForTheSystemUsersLibrary()
    {
        Assert.Equal(AppLibraryModuleState.SysUserLibraryId, AppLibraryId.FromRequest(new LaunchGameRequest()));
        Assert.Equal(AppLibraryModuleState.SysUserLibraryId, AppLibraryId.FromRequest(null));
        Assert.Equal(new AppLibraryId("user-1"),
            AppLibraryId.FromRequest(new InstallGameRequest { AndroidAppLibraryId = "user-1" }));
    }

    [Fact]
    public void TitleComesFromStoreMetadataBeforeTheInstalledApp()
    {
        var app = new SingleApp
        {
            PackageName = "a.game",
            InstalledApp = new LibraryApp { Title = "Installed title" },
            GameMetadata = new GameMetadata { Title = "Store title" },
        };
        Assert.Equal("Store title", app.GetTitle());

        app.GameMetadata.Title = "";
        Assert.Equal("Installed title", app.GetTitle());

        Assert.Equal("", new SingleApp { PackageName = "a.game" }.GetTitle());
    }
}
