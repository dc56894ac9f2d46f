using System;
using System.Threading;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Hpe.Utils;
using IEventSchedulerFactory = Google.Hpe.Utils.IEventSchedulerFactory;

namespace Google.Hpe.Service.Util
{
    /// <summary>
    /// Heartbeat process only one at a time. It also track the skipped heartbeat due to system suspension.
    /// </summary>
    public class HeartbeatMonitor : IHeartbeatMonitorTestInterface, IHeartbeatMonitor, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public static readonly TimeSpan HeartbeatDelayTimeSpan = TimeSpan.FromSeconds(1);

        private readonly IRecorderLogger _recorderLogger;
        private readonly TickCountRetriever _tickCountRetriever;
        private readonly IEventSchedulerFactory _eventSchedulerFactory;
        private IEventScheduler _eventScheduler;
        private readonly object _mutex = new object();
        private HeartbeatInfo _heartbeatInfo;

        internal HeartbeatMonitor(
            IRecorderLogger recorderLogger,
            TickCountRetriever tickCountRetriever,
            IEventSchedulerFactory eventSchedulerFactory
            )
        {
            _recorderLogger = Require.NotNull(recorderLogger);
            _tickCountRetriever = Require.NotNull(tickCountRetriever);
            _eventSchedulerFactory = Require.NotNull(eventSchedulerFactory);
        }

        /// <summary>
        /// Start the heartbeat monitoring process
        /// </summary>
        public void Start()
        {
            using var lockGuard = Lock.On(_mutex);
            // prevent from duplicated start, continue running.
            if (_eventScheduler != null)
            {
                return;
            }

            _log.Info($"start heartbeat monitoring.");

            _eventScheduler = _eventSchedulerFactory.Create(RecordHeartbeat);
            _heartbeatInfo = new HeartbeatInfo
            {
                NextExpectedHeartbeatTickCount = GetExpectedTickCount(HeartbeatDelayTimeSpan),
            };
            _eventScheduler.RescheduleEvent(HeartbeatDelayTimeSpan);
        }

        HeartbeatInfo IHeartbeatMonitorTestInterface.CurrentHeartbeatInfo => _heartbeatInfo;

        /// <summary>
        /// Runs on the scheduler's callback. If the machine was suspended, the callback arrives
        /// late and the delay is counted as skipped beats.
        /// </summary>
        private void RecordHeartbeat()
        {
            var currentTickCount = _tickCountRetriever();
            var skippedHeartbeatCount = CalculateSkippedHeartbeatCount(currentTickCount, _heartbeatInfo.NextExpectedHeartbeatTickCount);
            _heartbeatInfo.LastHeartbeatTickCount = currentTickCount;
            _heartbeatInfo.SkippedHeartbeatCount = skippedHeartbeatCount;

            // record the high frequency metrics event
            var recordedMessage = "recording heartbeat";
            if (skippedHeartbeatCount == 1)
            {
                recordedMessage += ": detected SKIPPED HEARTBEAT";
            }
            else if (skippedHeartbeatCount > 1)
            {
                recordedMessage += $": detected SKIPPED HEARTBEATS ({skippedHeartbeatCount})";
            }
            _log.Debug($"{recordedMessage}");
            _recorderLogger.IncrementHighFrequencyEvent(BattlestarEventCode.GeneralHeartbeat);

            // compute next heartbeat timeout
            _heartbeatInfo.NextExpectedHeartbeatTickCount = GetExpectedTickCount(HeartbeatDelayTimeSpan);
            // Reschedules only while not disposed, since Dispose clears _eventScheduler and this
            // ends the chain.
            _eventScheduler?.RescheduleEvent(HeartbeatDelayTimeSpan);
        }

        private ulong GetExpectedTickCount(TimeSpan timeSpan)
        {
            return _tickCountRetriever() + (ulong)timeSpan.TotalMilliseconds;
        }

        /// <summary>
        /// Whole heartbeat periods past the expected time. Expected t+1000 and fired at t+3500
        /// gives 2500 / 1000 = 2 skipped; an early or on-time beat gives 0.
        /// </summary>
        private int CalculateSkippedHeartbeatCount(ulong currentTickCount, ulong expectedTickCount)
        {
            var lateBy = currentTickCount > expectedTickCount ? currentTickCount - expectedTickCount : 0UL;
            return (int)(lateBy / (ulong)HeartbeatDelayTimeSpan.TotalMilliseconds);
        }

        /// <summary>
        /// Stop the heartbeat monitoring and dispose the resource being held.
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange makes sure only one caller gets the scheduler, so Unschedule
            // runs at most once.
            Interlocked.Exchange(ref _eventScheduler, null)?.Unschedule();
        }
    }
}
