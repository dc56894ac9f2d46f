using Google.Play.Games.Observables;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace Google.Hpe.Service.Tests.Observables;

public class ChangeStreamTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static Struct StateWith(string key, double number) =>
        new() { Fields = { [key] = Value.ForNumber(number) } };

    private static async Task<List<StateChange<T>>> TakeAsync<T>(IAsyncEnumerable<StateChange<T>> changes, int count)
    {
        var taken = new List<StateChange<T>>();
        await foreach (var change in changes)
        {
            taken.Add(change);
            if (taken.Count == count)
            {
                break;
            }
        }

        return taken;
    }

    [Fact]
    public async Task EachSubscriberSeesEveryCommitOnceAndInOrder()
    {
        var observable = new MutableObservable<int>(1);
        var first = TakeAsync(observable.AllChangesAsync(), 4);
        var second = TakeAsync(observable.AllChangesAsync(), 4);
        await ((IAsyncObservableTestInterface<int>)observable).WaitUntilIdleAsync().WaitAsync(Timeout);

        observable.Commit(2);
        observable.Commit(3);
        observable.Commit(4);

        var expected = new[] { (0, 1), (1, 2), (2, 3), (3, 4) };
        Assert.Equal(expected, (await first.WaitAsync(Timeout)).Select(c => (c.Previous, c.Current)));
        Assert.Equal(expected, (await second.WaitAsync(Timeout)).Select(c => (c.Previous, c.Current)));
    }

    [Fact]
    public async Task MutationsThatChangeNothingNotifyNoOne()
    {
        var observable = new MutableProtoObservable<Struct>(StateWith("a", 1));
        var seen = new List<Struct>();
        var cancellation = new CancellationTokenSource();
        var subscribed = new TaskCompletionSource();
        var loop = Task.Run(async () =>
        {
            await foreach (Struct state in observable.AllChangesAsync(cancellation.Token))
            {
                lock (seen)
                {
                    seen.Add(state);
                }

                subscribed.TrySetResult();
            }
        });
        await subscribed.Task.WaitAsync(Timeout);
        await observable.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);

        Assert.False(observable.Mutate(state =>
        {
            state.Fields["a"] = Value.ForNumber(99);
            return false;
        }));
        using (var mutation = observable.Mutate(out var state))
        {
            state.Fields["a"] = Value.ForNumber(98);
            mutation.SetShouldCommit(false);
        }

        using (observable.Mutate(out var state))
        {
            // Committed, but equal to the state before.
            state.Fields["a"] = Value.ForNumber(1);
        }

        using (observable.Mutate(out var state))
        {
            state.Fields["a"] = Value.ForNumber(2);
        }

        await observable.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
        Assert.Equal(new[] { StateWith("a", 1), StateWith("a", 2) }, seen);
        Assert.Equal(StateWith("a", 2), observable.GetCurrentState());
    }

    [Fact]
    public async Task SelectedChangesUseTheChangeDetector()
    {
        var observable = new MutableProtoObservable<Struct>(StateWith("a", 1));
        var byDefault = TakeAsync(observable.AllChangesOfAsync(s => s.Fields.Count), 2);
        var everyCommit = TakeAsync(observable.AllChangesOfAsync(s => s.Fields.Count, default, (_, _) => true), 3);
        await observable.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);

        // Same count: only the detector that accepts everything reports it.
        observable.Commit(StateWith("b", 1));
        observable.Commit(new Struct { Fields = { ["a"] = Value.ForNumber(1), ["b"] = Value.ForNumber(1) } });

        Assert.Equal(new[] { (0, 1), (1, 2) },
            (await byDefault.WaitAsync(Timeout)).Select(c => (c.Previous, c.Current)));
        Assert.Equal(new[] { (0, 1), (1, 1), (1, 2) },
            (await everyCommit.WaitAsync(Timeout)).Select(c => (c.Previous, c.Current)));
    }

    [Fact]
    public async Task LatestChangesSkipStatesCommittedWhileTheSubscriberWasBusy()
    {
        var observable = new MutableObservable<int>(1);
        await using var changes = observable.LatestChangesAsync().GetAsyncEnumerator();
        Assert.True(await changes.MoveNextAsync().AsTask().WaitAsync(Timeout));
        Assert.Equal(1, changes.Current.Current);

        observable.Commit(2);
        observable.Commit(3);
        observable.Commit(4);

        Assert.True(await changes.MoveNextAsync().AsTask().WaitAsync(Timeout));
        Assert.Equal((1, 4), (changes.Current.Previous, changes.Current.Current));
    }

    [Fact]
    public async Task DefaultValueMeansNoStateYet()
    {
        var observable = new MutableObservable<string>();
        Assert.False(observable.TryGetCurrentState(out _));
        var waiting = observable.GetCurrentStateAsync();
        var firstChange = TakeAsync(observable.AllChangesAsync(), 1);
        await Task.Delay(50);
        Assert.False(waiting.IsCompleted);

        observable.Commit("ready");

        Assert.Equal("ready", await waiting.WaitAsync(Timeout));
        var change = Assert.Single(await firstChange.WaitAsync(Timeout));
        Assert.Equal((null, "ready"), (change.Previous, change.Current));
        Assert.True(observable.TryGetCurrentState(out var state));
        Assert.Equal("ready", state);
    }

    [Fact]
    public async Task CancellingEndsTheStreamWithOperationCanceled()
    {
        var observable = new MutableObservable<int>(1);
        using var cancellation = new CancellationTokenSource();
        var loop = TakeAsync(observable.AllChangesAsync(cancellation.Token), 5);
        await observable.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);

        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop.WaitAsync(Timeout));
    }

    [Fact]
    public async Task WaitUntilReportsWhetherTheStateCameInTime()
    {
        var observable = new MutableObservable<int>(1);

        Assert.False(await observable.WaitUntil(v => v == 2, TimeSpan.FromMilliseconds(50)).WaitAsync(Timeout));

        var waiting = observable.WaitUntil(v => v == 3, Timeout);
        observable.Commit(2);
        observable.Commit(3);
        Assert.True(await waiting.WaitAsync(Timeout));
        Assert.Equal(3, await observable.WaitUntil(v => v >= 3).WaitAsync(Timeout));
    }
}
