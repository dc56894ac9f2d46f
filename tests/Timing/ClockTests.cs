using System.Diagnostics;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Service.Util;
using Xunit;

namespace Google.Hpe.Service.Tests.Timing;

public sealed class ClockTests
{
    [Fact]
    public async Task DelaysWaitTheirTimeAndHonourCancellation()
    {
        var clock = Clock.Instance;
        var stopwatch = Stopwatch.StartNew();
        await clock.Delay(TimeSpan.FromMilliseconds(100));
        await clock.DelayUntil(clock.UtcNow + TimeSpan.FromMilliseconds(100));
        Assert.True(stopwatch.ElapsedMilliseconds >= 190, $"waited {stopwatch.ElapsedMilliseconds} ms");

        // Past times and non-positive spans complete at once.
        Assert.True(clock.DelayUntil(clock.UtcNow - TimeSpan.FromHours(1)).IsCompletedSuccessfully);
        Assert.True(clock.Delay(TimeSpan.FromSeconds(-1)).IsCompletedSuccessfully);

        using var source = new CancellationTokenSource();
        var delay = clock.Delay(TimeSpan.FromMinutes(5), source.Token);
        source.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => delay);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => clock.Delay(TimeSpan.Zero, source.Token));
    }

    [Fact]
    public async Task RunningTimerAndStartTimeMeasureElapsedTime()
    {
        var timer = Clock.Instance.StartTimer();
        await Task.Delay(120);
        Assert.InRange(timer.ElapsedMilliseconds(), 110, 5000);
        Assert.Equal(timer.Elapsed().TotalMilliseconds, timer.ElapsedMilliseconds(), 50.0);

        var clock = new FixedClock { UtcNow = DateTimeOffset.UnixEpoch.AddSeconds(10) };
        var startTime = new BssStartTime(DateTimeOffset.UnixEpoch.AddMilliseconds(2500), clock);
        Assert.Equal(7500, startTime.GetTimeSinceStartMs());
    }

    private sealed class FixedClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; }

        public DateTimeOffset Now => UtcNow.ToLocalTime();
    }
}
