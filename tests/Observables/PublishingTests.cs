using Google.Play.Games.Observables;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace Google.Hpe.Service.Tests.Observables;

public class PublishingTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task HeldStateReachesNobodyUntilStartPublishing()
    {
        var observable = new MutableProtoObservable<Struct>(new Struct(), isPublishing: false);
        var seen = new List<int>();
        using var subscription = observable.Subscribe(s => seen.Add(s.Fields.Count));
        var waiter = observable.GetCurrentStateAsync();

        using (observable.Mutate(out var state))
        {
            state.Fields["a"] = Value.ForNumber(1);
        }

        observable.Commit(new Struct { Fields = { ["a"] = Value.ForNumber(1), ["b"] = Value.ForNumber(2) } });
        Assert.Empty(seen);
        Assert.False(waiter.IsCompleted);
        // The owner still reads what it built.
        Assert.Equal(2, observable.GetCurrentState().Fields.Count);

        observable.StartPublishing();
        observable.StartPublishing();
        Assert.Equal(new[] { 2 }, seen);
        Assert.Equal(2, (await waiter.WaitAsync(Timeout)).Fields.Count);

        observable.Commit(new Struct());
        Assert.Equal(new[] { 2, 0 }, seen);
    }

    [Fact]
    public async Task ExternallySerializedChangesAreToldOnceAfterTheLockIsReleased()
    {
        var observable = new MutableProtoObservable<Struct>(new Struct(), externallySerialized: true);
        var seen = new List<string>();
        using var subscription = observable.Subscribe(s => seen.Add(string.Join(",", s.Fields.Keys)));
        Assert.Equal(new[] { "" }, seen);

        lock (observable.SyncRoot)
        {
            observable.Commit(new Struct { Fields = { ["access"] = Value.ForNumber(1) } });
            using (observable.Mutate(out var state))
            {
                state.Fields["refresh"] = Value.ForNumber(1);
            }

            Thread.Sleep(50);
            Assert.Single(seen);
        }

        await observable.ForTests.WaitUntilIdleAsync().WaitAsync(Timeout);
        Assert.Equal(new[] { "", "access,refresh" }, seen);
    }
}
