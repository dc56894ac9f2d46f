using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Xunit;

namespace Google.Hpe.Service.Tests.PcGameLibrary;

public class PcGameLibraryModuleTests
{
    [Fact]
    public void CreatedLibrariesAreKept_AndCleanUpDropsTheOnesNotRecreated()
    {
        var holder = new PcGameLibraryModuleStateHolder();
        var persister = new StatePersister(new DataStore(Directory.CreateTempSubdirectory().FullName));
        var account = new AccountHost().WhenActive().JustProvide<IAccountController>(null!);
        var module = new PcGameLibraryModule(persister, holder);

        var (kept, keptScope) = module.CreateNewPcGameLibrary(account);
        var (dropped, _) = module.CreateNewPcGameLibrary(account);
        Assert.True(keptScope.IsValid);
        Assert.NotEqual(kept, dropped);
        Assert.Equal(2, holder.State.GetCurrentState().PcGameLibraries.Count);
        Assert.Null(module.CreateNewPcGameLibrary(Scoped<IAccountController>.Invalidated).Item1);

        // The next start recreates only the library an instance still links to.
        var restarted = new PcGameLibraryModule(persister, holder);
        restarted.RecreatePcGameLibraryScope(kept, account);
        restarted.CleanUpUnlinkedPcGameLibraries();

        Assert.Equal(new[] { kept.Id }, holder.State.GetCurrentState().PcGameLibraries.Keys);
        Assert.True(restarted.GetPcGameLibrary(kept).IsValid);
        Assert.False(restarted.GetPcGameLibrary(dropped).IsValid);
    }

    /// <summary>Hosts the account scope; never activated, so the account stays pending.</summary>
    private sealed class AccountHost : Module<Runnable>
    {
    }
}
