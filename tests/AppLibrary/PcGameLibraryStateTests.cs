using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class PcGameLibraryStateTests
{
    [Fact]
    public void CompletedInstallsOfEveryLibraryAreSelectedAfterAReopen()
    {
        var firstId = new PcGameLibraryId("library-1");
        var first = new PcGameLibraryState { LibraryId = firstId, LibraryStatus = PcGameLibraryState.Types.LibraryStatus.Updated };
        first.PcGames["done.game"] = new PcGameState { PackageName = "done.game", IsInstallComplete = true };
        first.PcGames["pending.game"] = new PcGameState { PackageName = "pending.game" };
        var second = new PcGameLibraryState { LibraryId = new PcGameLibraryId("library-2") };
        second.PcGames["other.game"] = new PcGameState { PackageName = "other.game", IsInstallComplete = true };
        var state = new PcGameLibraryModuleState();
        state.PcGameLibraries[firstId] = first;
        state.PcGameLibraries[second.LibraryId] = second;

        var reopened = PcGameLibraryModuleState.Parser.ParseFrom(state.ToByteArray());

        Assert.Equal(new HashSet<string> { "done.game", "other.game" },
            PcGameLibraryModuleState.SelectCompletedInstallPackages(reopened));
        Assert.True(reopened.PcGameLibraries.TryGetValue(new PcGameLibraryId("library-1"), out var library));
        Assert.True(library.LibraryId == firstId);
        Assert.Empty(PcGameLibraryModuleState.SelectCompletedInstallPackages(new PcGameLibraryModuleState()));
    }
}
