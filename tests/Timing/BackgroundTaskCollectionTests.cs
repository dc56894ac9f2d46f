using Google.Hpe.Utils.Timing;
using Xunit;

namespace Google.Hpe.Service.Tests.Timing;

public sealed class BackgroundTaskCollectionTests
{
    [Fact]
    public async Task CountsRunningTasksAndWaitsForAllOfThem()
    {
        var collection = new BackgroundTaskCollection();
        var first = new TaskCompletionSource();
        var second = new TaskCompletionSource();
        var added = new TaskCompletionSource();
        collection.Add(first.Task);
        // A task that adds another before it completes: the wait covers both.
        collection.Add(second.Task.ContinueWith(_ => collection.Add(added.Task)));
        Assert.Equal(2, collection.Count);

        var waiting = collection.WhenAllAsync();
        first.SetException(new InvalidOperationException("failed task"));
        second.SetResult();
        await Task.Delay(50);
        Assert.False(waiting.IsCompleted);
        Assert.Equal(1, collection.Count);

        added.SetResult();
        await waiting.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, collection.Count);
    }
}
