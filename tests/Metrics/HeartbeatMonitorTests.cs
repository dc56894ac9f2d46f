using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Xunit;

namespace Google.Hpe.Service.Tests.Metrics;

public class HeartbeatMonitorTests
{
    /// <summary>Keeps the callback of the one scheduler the monitor creates; the test fires it.</summary>
    private sealed class ManualSchedulerFactory : IEventSchedulerFactory, IEventScheduler
    {
        public Action? Callback;
        public TimeSpan? ScheduledDelay;
        public int UnscheduleCount;

        public IEventScheduler Create(Action callback)
        {
            Callback = callback;
            return this;
        }

        public IEventScheduler<T> Create<T>(Action<T> callback) => throw new NotSupportedException();

        public void RescheduleEvent(TimeSpan delay, bool allowEarlierOnly = false) => ScheduledDelay = delay;

        public void Unschedule()
        {
            UnscheduleCount++;
            ScheduledDelay = null;
        }

        /// <summary>Fires the pending beat, as the scheduler would once its delay has passed.</summary>
        public void Fire()
        {
            Assert.NotNull(ScheduledDelay);
            ScheduledDelay = null;
            Callback!();
        }
    }

    private static int HeartbeatCount(IRecorderLogger recorder) =>
        CallRecorder.Of(recorder).Calls.Count(c =>
            c.Method == nameof(IRecorderLogger.IncrementHighFrequencyEvent) &&
            (BattlestarEventCode)c.Args[0]! == BattlestarEventCode.GeneralHeartbeat);

    [Fact]
    public void RecordsAHeartbeatEachInterval_CountsBeatsMissedWhileSuspended_AndStopsWhenDisposed()
    {
        ulong ticks = 10_000;
        var recorder = CallRecorder.Of<IRecorderLogger>();
        var scheduler = new ManualSchedulerFactory();
        var monitor = new HeartbeatMonitor(recorder, () => ticks, scheduler);
        var info = (IHeartbeatMonitorTestInterface)monitor;

        monitor.Start();
        monitor.Start();
        Assert.Equal(HeartbeatMonitor.HeartbeatDelayTimeSpan, scheduler.ScheduledDelay);
        Assert.Equal(0, HeartbeatCount(recorder));

        // On time: one beat, none skipped, the next one scheduled an interval later.
        ticks += 1_000;
        scheduler.Fire();
        Assert.Equal(1, HeartbeatCount(recorder));
        Assert.Equal(0, info.CurrentHeartbeatInfo.SkippedHeartbeatCount);
        Assert.Equal(ticks + 1_000, info.CurrentHeartbeatInfo.NextExpectedHeartbeatTickCount);
        Assert.Equal(HeartbeatMonitor.HeartbeatDelayTimeSpan, scheduler.ScheduledDelay);

        // The machine slept: the beat arrives 3.5 s late, which is three whole missed beats.
        ticks += 4_500;
        scheduler.Fire();
        Assert.Equal(2, HeartbeatCount(recorder));
        Assert.Equal(3, info.CurrentHeartbeatInfo.SkippedHeartbeatCount);
        Assert.Equal(ticks, info.CurrentHeartbeatInfo.LastHeartbeatTickCount);

        monitor.Dispose();
        monitor.Dispose();
        Assert.Equal(1, scheduler.UnscheduleCount);
        Assert.Null(scheduler.ScheduledDelay);
    }
}
