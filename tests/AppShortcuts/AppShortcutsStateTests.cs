using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Play.Games.ShellUtils;
using Google.Protobuf;
using Xunit;
using ShortcutField = Google.Hpe.Shared.V1.ShortcutLifecycleDetails.Types.ShortcutField;

namespace Google.Hpe.Service.Tests.AppShortcuts;

public class AppShortcutsStateTests
{
    [Fact]
    public void ShortcutDetailsTakeANewPathOnlyWhenItsNormalizedFormDiffers()
    {
        var details = new AppShortcutDetails
        {
            PathName = "/home/user/Desktop/Game.lnk",
            State = ShortcutState.ShortcutInstalled,
            Type = AppShortcutType.Desktop,
        };

        Assert.Empty(details.MergeFrom(new ShortcutDetails { PathName = "/home/user/Start/../Desktop//Game.lnk" }));
        Assert.Equal("/home/user/Desktop/Game.lnk", details.PathName);

        Assert.Equal(new[] { ShortcutField.PathName },
            details.MergeFrom(new ShortcutDetails { PathName = "/home/user/Desktop/Renamed Game.lnk" }));
        Assert.Equal("/home/user/Desktop/Renamed Game.lnk", details.PathName);
        Assert.Equal(ShortcutState.Created, details.State);
    }

    [Fact]
    public void ClearedStateIsEmptyAndStoredShortcutsSurviveAReopen()
    {
        var shortcuts = new Google.Hpe.Service.AppShortcuts.AppShortcuts { PackageName = "a.game", Title = "A game" };
        shortcuts.Shortcuts[(int)AppShortcutType.StartMenu] = new AppShortcutDetails
        {
            PathName = "/menu/A game.lnk",
            State = ShortcutState.Needed,
            Type = AppShortcutType.StartMenu,
        };
        var state = new AppShortcutsModuleState();
        state.AppShortcutsByPackageName["a.game"] = shortcuts;

        var reopened = AppShortcutsModuleState.Parser.ParseFrom(state.ToByteArray());
        Assert.Equal(ShortcutState.ShortcutPendingInstallation,
            reopened.AppShortcutsByPackageName["a.game"].Shortcuts[(int)AppShortcutType.StartMenu].State);
        Assert.False(reopened.IsEmpty());

        reopened.Clear();
        Assert.True(reopened.IsEmpty());
    }
}
