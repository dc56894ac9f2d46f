using System.Collections.Concurrent;
using Google.Hpe.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public sealed class EventSchedulerTests
{
    private readonly IEventSchedulerFactory _factory = new EventSchedulerFactory();

    [Fact]
    public async Task RunsOnceAtTheLatestScheduleUnlessEarlierOnlyOrUnscheduled()
    {
        var runs = new ConcurrentQueue<DateTimeOffset>();
        var scheduler = _factory.Create(() => runs.Enqueue(DateTimeOffset.UtcNow));

        var start = DateTimeOffset.UtcNow;
        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(50));
        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(300));
        // allowEarlierOnly keeps the pending run at 300 ms rather than moving it to 600 ms.
        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(600), allowEarlierOnly: true);
        await Task.Delay(1000);
        var run = Assert.Single(runs);
        Assert.InRange((run - start).TotalMilliseconds, 250, 590);

        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(100));
        scheduler.Unschedule();
        // A negative delay runs at once.
        scheduler.RescheduleEvent(TimeSpan.FromSeconds(-5), allowEarlierOnly: true);
        await Task.Delay(400);
        Assert.Equal(2, runs.Count);
    }

    [Fact]
    public async Task PassesTheLatestStateAndRepeatsWhenRecurring()
    {
        var states = new ConcurrentQueue<string>();
        var scheduler = _factory.Create<string>(state =>
        {
            states.Enqueue(state);
            throw new InvalidOperationException("a failing callback doesn't stop the scheduler");
        });

        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(50), "old");
        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(50), "new");
        await Task.Delay(400);
        Assert.Equal(new[] { "new" }, states);

        scheduler.RescheduleEvent(TimeSpan.FromMilliseconds(60), "tick", recurring: true);
        await Task.Delay(500);
        scheduler.Unschedule();
        var count = states.Count;
        Assert.True(count >= 4, $"ran {count - 1} times");
        await Task.Delay(200);
        Assert.Equal(count, states.Count);
    }
}
