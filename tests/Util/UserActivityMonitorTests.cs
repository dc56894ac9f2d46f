using System.Threading.Channels;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils.Timing;
using Xunit;

namespace Google.Hpe.Service.Util.Tests;

public sealed class UserActivityMonitorTests
{
    [Fact]
    public async Task ReportsOnlyTheChangesBetweenActiveAndIdle()
    {
        var detector = new FakeDetector();
        var delayer = new SteppedDelayer();
        var monitor = new UserActivityMonitor(detector, delayer) { UserInactivityTimeout = TimeSpan.FromMinutes(5) };
        var events = new List<UserActivityEventArgs>();
        monitor.UserActivityEventHandler += (_, e) => events.Add(e);

        detector.Span = TimeSpan.FromSeconds(3);
        monitor.StartMonitoring();
        await delayer.WaitForPollAsync();
        detector.Span = TimeSpan.FromMinutes(4);
        await delayer.PollAgainAsync();
        detector.Span = TimeSpan.FromMinutes(5);
        await delayer.PollAgainAsync();
        detector.Span = TimeSpan.FromMinutes(6);
        await delayer.PollAgainAsync();
        Assert.True(monitor.IsUserIdle());
        detector.Span = TimeSpan.FromSeconds(1);
        await delayer.PollAgainAsync();
        monitor.StopMonitoring();

        Assert.Collection(
            events,
            e => Assert.True(e.UserBecameActive && !e.UserBecameIdle),
            e => Assert.True(e.UserBecameIdle && e.TimespanSinceLastUserActivity == TimeSpan.FromMinutes(5)),
            e => Assert.True(e.UserBecameActive && e.TimespanSinceLastUserActivity == TimeSpan.FromSeconds(1)));
        Assert.True(monitor.IsUserActive());
    }

    private sealed class FakeDetector : IUserActivityDetector
    {
        public TimeSpan Span { get; set; }

        public TimeSpan GetTimeSpanSinceLastUserActivity() => Span;
    }

    /// <summary>Each delay lasts until the test lets the next poll run.</summary>
    private sealed class SteppedDelayer : IDelayerLite
    {
        private readonly Channel<TaskCompletionSource> _waits = Channel.CreateUnbounded<TaskCompletionSource>();

        public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            var wait = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            cancellationToken.Register(() => wait.TrySetCanceled());
            _waits.Writer.TryWrite(wait);
            return wait.Task;
        }

        public async Task WaitForPollAsync() => await _waits.Reader.WaitToReadAsync();

        public async Task PollAgainAsync()
        {
            (await _waits.Reader.ReadAsync()).SetResult();
            await WaitForPollAsync();
        }
    }
}
