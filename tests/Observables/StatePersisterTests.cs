using Google.Play.Games.Observables;
using Google.Protobuf.WellKnownTypes;
using Xunit;
using Store = Google.Play.Games.DataStore.DataStore;

namespace Google.Hpe.Service.Tests.Observables;

public sealed class StatePersisterTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "persister-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task RunSavesChangesAndFinalizeSavesWhatCameAfterTheStop()
    {
        var persister = new StatePersister(new Store(_folder));
        var state = new MutableObservable<int>(1);
        var saved = new List<int>();
        using var cancellation = new CancellationTokenSource();
        var running = persister.Run(state, value =>
        {
            lock (saved)
            {
                saved.Add(value);
            }

            return Task.CompletedTask;
        }, cancellation.Token);

        await state.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);
        state.Commit(2);
        await state.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);
        cancellation.Cancel();
        await running.WaitAsync(Timeout);
        state.Commit(3);

        await persister.FinalizePersistenceAsync().WaitAsync(Timeout);

        Assert.Equal(new[] { 1, 2, 3 }, saved);
    }

    [Fact]
    public async Task LoadValueIntoLoadsTheStoredMessageAndFinalizeStopsItsSaving()
    {
        var store = new Store(_folder);
        await store.SaveAsync(new Duration { Seconds = 5 });
        var persister = new StatePersister(store);
        var observable = MutableProtoObservable<Duration>.Create(out _);

        await persister.LoadValueInto(observable, loaded => new Duration(loaded) { Nanos = 1 }).WaitAsync(Timeout);
        Assert.Equal(new Duration { Seconds = 5, Nanos = 1 }, observable.GetCurrentState());

        observable.Commit(new Duration { Seconds = 6 });
        // The loop was given no token: finalizing stops it.
        await persister.FinalizePersistenceAsync().WaitAsync(Timeout);
        await store.FlushAsync();

        Assert.Equal(6, new Store(_folder).Load<Duration>().Seconds);
    }
}
