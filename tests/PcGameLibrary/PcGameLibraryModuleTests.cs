using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.PcGameLibrary;

[Collection(ProgramStages.Name)]
public class PcGameLibraryModuleTests
{
    [Fact]
    public async Task CreatedLibrariesAreKept_AndCleanUpDropsTheOnesNotRecreated()
    {
        var account = new AccountHost().WhenActive().JustProvide<IAccountController>(null!);
        await using var provider = BssServiceProviderTests.Create();
        await ProgramStages.ActivateAllAsync();
        var module = await RunningProgram.ActiveAsync(provider.GetService<IPcGameLibraryModule>().Controller);

        var (kept, keptScope) = module.CreateNewPcGameLibrary(account);
        var (dropped, _) = module.CreateNewPcGameLibrary(account);
        Assert.True(keptScope.IsValid);
        Assert.NotEqual(kept, dropped);
        Assert.Equal(2, provider.GetService<PcGameLibraryModuleStateHolder>().State.GetCurrentState().PcGameLibraries.Count);
        Assert.Null(module.CreateNewPcGameLibrary(Scoped<IAccountController>.Invalidated).Item1);
        await provider.GetService<IStatePersister>().FinalizePersistenceAsync();

        // The next start, on the same machine, loads both and recreates only the library an instance still links to.
        await using var restarted = BssServiceProviderTests.Create(services =>
            services.AddSingleton(provider.GetService<IDataStore>()));
        var libraries = restarted.GetService<IPcGameLibraryModule>();
        var restartedModule = await RunningProgram.ActiveAsync(libraries.Controller);
        restartedModule.RecreatePcGameLibraryScope(kept, account);
        restartedModule.CleanUpUnlinkedPcGameLibraries();

        Assert.Equal(new[] { kept.Id },
            restarted.GetService<PcGameLibraryModuleStateHolder>().State.GetCurrentState().PcGameLibraries.Keys);
        Assert.True(restartedModule.GetPcGameLibrary(kept).IsValid);
        Assert.False(restartedModule.GetPcGameLibrary(dropped).IsValid);
    }

    /// <summary>Hosts the account scope.</summary>
    private sealed class AccountHost : Module<Runnable>
    {
    }
}
