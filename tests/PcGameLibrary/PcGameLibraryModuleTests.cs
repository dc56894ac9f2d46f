using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Xunit;

namespace Google.Hpe.Service.Tests.PcGameLibrary;

public class PcGameLibraryModuleTests
{
    [Fact]
    public async Task CreatedLibrariesAreKept_AndCleanUpDropsTheOnesNotRecreated()
    {
        var holder = new PcGameLibraryModuleStateHolder();
        var persister = new KeepsHeldState();
        var account = new AccountHost().WhenActive().JustProvide<IAccountController>(null!);
        await using var provider = Google.Hpe.Service.Tests.Service.BssServiceProviderTests.Create();
        var installer = provider.GetService<PmiGameInstaller>();
        var module = new PcGameLibraryModule(persister, holder, installer);

        var (kept, keptScope) = module.CreateNewPcGameLibrary(account);
        var (dropped, _) = module.CreateNewPcGameLibrary(account);
        Assert.True(keptScope.IsValid);
        Assert.NotEqual(kept, dropped);
        Assert.Equal(2, holder.State.GetCurrentState().PcGameLibraries.Count);
        Assert.Null(module.CreateNewPcGameLibrary(Scoped<IAccountController>.Invalidated).Item1);

        // The next start recreates only the library an instance still links to.
        var restarted = new PcGameLibraryModule(persister, holder, installer);
        restarted.RecreatePcGameLibraryScope(kept, account);
        restarted.CleanUpUnlinkedPcGameLibraries();

        Assert.Equal(new[] { kept.Id }, holder.State.GetCurrentState().PcGameLibraries.Keys);
        Assert.True(restarted.GetPcGameLibrary(kept).IsValid);
        Assert.False(restarted.GetPcGameLibrary(dropped).IsValid);
    }

    /// <summary>
    /// Loads nothing over the held state, so the test does not race the Runnable stage, which another
    /// test of the process may activate.
    /// </summary>
    private sealed class KeepsHeldState : IStatePersister
    {
        public Task Run<T>(IAsyncObservable<T> state, Func<T, Task> saveAsync, CancellationToken cancellationToken) =>
            Task.CompletedTask;

        public Task LoadValueInto<T>(MutableProtoObservable<T> target, Func<T, T> create, CancellationToken ct = default)
            where T : class, Google.Protobuf.IMessage<T>, new() => Task.CompletedTask;

        public Task FinalizePersistenceAsync() => Task.CompletedTask;
    }

    /// <summary>Hosts the account scope.</summary>
    private sealed class AccountHost : Module<Runnable>
    {
    }
}
