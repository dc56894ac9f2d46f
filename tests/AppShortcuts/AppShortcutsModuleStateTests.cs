using Google.Hpe.Service.AppShortcuts;
using Xunit;

namespace Google.Hpe.Service.Tests.AppShortcuts;

public class AppShortcutsModuleStateTests
{
    [Fact]
    public void ClearedStateIsEmptySoTheStoreDeletesItsValue()
    {
        var state = new AppShortcutsModuleState();
        state.AppShortcutsByPackageName["com.example.game"] = "shortcut";
        Assert.False(state.IsEmpty());

        state.Clear();

        Assert.True(state.IsEmpty());
        Assert.Equal(new AppShortcutsModuleState(), state);
    }
}
