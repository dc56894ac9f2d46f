using Google.Play.Games.Observables;
using Xunit;

namespace Google.Hpe.Service.Tests.Observables;

public class StandardOperatorsTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task CombinedStateFollowsEverySourceOnceAllHaveOne()
    {
        var numbers = new MutableObservable<int>(2);
        var names = new MutableObservable<string>();
        var combined = numbers.Combine(names, (n, s) => $"{s}:{n}");

        Assert.False(combined.TryGetCurrentState(out _));
        var changes = new List<string>();
        await using var enumerator = combined.AllChangesAsync().GetAsyncEnumerator();
        var next = enumerator.MoveNextAsync().AsTask();

        names.Commit("a");
        Assert.True(await next.WaitAsync(Timeout));
        changes.Add(enumerator.Current);
        numbers.Commit(3);
        Assert.True(await enumerator.MoveNextAsync().AsTask().WaitAsync(Timeout));
        changes.Add(enumerator.Current);
        names.Commit("b");
        Assert.True(await enumerator.MoveNextAsync().AsTask().WaitAsync(Timeout));
        changes.Add(enumerator.Current);

        Assert.Equal(new[] { "a:2", "a:3", "b:3" }, changes);
        Assert.Equal("b:3", combined.GetCurrentState());
    }

    [Fact]
    public void AMapThatReadsItsOwnStateGetsTheStateItReadLast()
    {
        // As the runtime module's client activity: a stop is stamped only on a change from running.
        var running = new MutableObservable<string>("running");
        IAsyncObservable<string>? mapped = null;
        mapped = running.Map(state => mapped!.TryGetCurrentState(out var last) ? $"{last} then {state}" : state);

        Assert.Equal("running", mapped.GetCurrentState());
        running.Commit("stopped");
        Assert.Equal("running then stopped", mapped.GetCurrentState());
    }

    [Fact]
    public void SixSourceCombineSkippingUnchangedTellsOnlyNewCombinedStates()
    {
        var sources = Enumerable.Range(0, 6).Select(_ => new MutableObservable<int>(1)).ToArray();
        var told = new List<int>();
        var combined = StandardOperators.Combine(sources[0], sources[1], sources[2], sources[3], sources[4], sources[5],
            (a, b, c, d, e, f) => (a + b + c + d + e + f) % 2, true);

        using (combined.Subscribe(told.Add))
        {
            sources[0].Commit(3);
            sources[5].Commit(2);
            sources[1].Commit(5);
        }

        Assert.Equal(new[] { 0, 1 }, told);
    }
}
