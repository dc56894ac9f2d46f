using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class AndroidGameLibraryUtilsTests
{
    [Fact]
    public void ImagesOfTheSystemUsersLibraryStayAtTheCacheRootAndOtherLibrariesGetTheirOwnFolder()
    {
        var environment = HostStandIn.Of<IBattlestarEnvironment>();
        var utils = new AndroidGameLibraryUtils(environment);
        string root = Path.Combine(environment.LocalAppDataDir, "image_cache");
        var userLibraryId = new AppLibraryId("user-1");

        Assert.Equal(Path.Combine(root, "a.game.logo.png"), utils.GetLogoFilePath("a.game", AppLibraryModuleState.SysUserLibraryId));
        Assert.Equal(Path.Combine(root, "a.game.icon.png"), utils.GetAppIconFilePath("a.game"));
        Assert.Equal(root, utils.GetAppImagesCachePath(AppLibraryModuleState.SysUserLibraryId));

        string userFolder = utils.GetAppImagesCachePath(userLibraryId);
        Assert.Equal(Path.Combine(root, "user-1"), userFolder);
        Assert.All(utils.GetCachedImagePaths("a.game", userLibraryId),
            path => Assert.Equal(userFolder, Path.GetDirectoryName(path)));
        Assert.Equal(4, utils.GetCachedImagePaths("a.game", userLibraryId).Distinct().Count());

        Assert.Throws<ArgumentException>(() => utils.GetLogoFilePath("../a.game/x", userLibraryId));
    }
}
