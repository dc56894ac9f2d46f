/*
 * Turns the lifecycle delays into concrete deadlines and window checks measured against an
 * injected clock. Each Reevaluate* method adds one delay, or a sum of delays, to a given timestamp
 * or to the current time, giving the moment a stage should be looked at again. Each Within* method
 * adds the same delay to a timestamp and asks whether the clock is still short of that deadline.
 * Delays are read from the ILifecycleTimingsDelays on every call, so results follow the current
 * delay values rather than values captured at construction. Paired methods use the same sums, so a
 * check made at the returned reevaluation time reports the window as over.
 */
using System;

using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;

namespace Google.Hpe.Service.Runtime
{
    internal readonly struct LifecycleTimings
    {
        /// <summary>
        /// Margin added to the current time in Before, so a deadline less than 16 ms ahead already
        /// counts as passed.
        /// </summary>
        private static readonly TimeSpan _systemClockResolution = TimeSpan.FromMilliseconds(16);

        private readonly IClock _clock;
        private readonly ILifecycleTimingsDelays _delays;

        internal LifecycleTimings(IClock clock, ILifecycleTimingsDelays delays)
        {
            _clock = Require.NotNull(clock);
            _delays = delays;
        }

        /// <summary>
        /// Exposes the same clock that Before reads, so times stamped with UtcNow are compared on
        /// the same time base as the window checks.
        /// </summary>
        public DateTimeOffset UtcNow { get => _clock.UtcNow; }

        public TimeSpan DefaultRevaluationDelay => _delays.DefaultRevaluationDelay;

        internal DateTimeOffset ReevaluateAfterServiceStartingWindow(DateTimeOffset serviceStartedTime) =>
            serviceStartedTime + _delays.ServiceStartingDelay;

        internal DateTimeOffset ReevaluateAfterClientChangeWindow(DateTimeOffset clientChangedTime) =>
            clientChangedTime + _delays.ClientChangeDelay;

        internal DateTimeOffset ReevaluateEmulatorInUseStageAfterUseOffset(
            DateTimeOffset emulatorUseEndTime) =>
            emulatorUseEndTime + _delays.ExitEmulatorInUseStageAfterUseDelay;

        internal DateTimeOffset ReevaluateActiveOtherStageOffset(DateTimeOffset lastUserActivityTime) =>
            lastUserActivityTime + _delays.ExitActiveOtherStageDelay;

        /// <summary>
        /// Idle is reached after the active-other delay plus the minimum maintenance window, both
        /// counted from the last user activity; with 600 s and 1800 s, activity at 12:00 gives
        /// 12:40.
        /// </summary>
        internal DateTimeOffset ReevaluateIdleStageOffset(DateTimeOffset lastUserActivityTime) =>
            lastUserActivityTime + _delays.ExitActiveOtherStageDelay +
            _delays.MinimumMaintenanceWindowLength;

        /// <summary>
        /// Same start point as the idle offset but uses the maximum window, which
        /// LifecycleTimingsDelays defines as twice the minimum; with the numbers above this gives
        /// 13:10.
        /// </summary>
        internal DateTimeOffset ReevaluateMaxIdleStageOffset(DateTimeOffset lastUserActivityTime) =>
            lastUserActivityTime + _delays.ExitActiveOtherStageDelay +
            _delays.MaximumMaintenanceWindowLength;

        /// <summary>
        /// Unlike the other offsets, this one and the restart cooldown offset count from the
        /// clock's current time rather than from a supplied timestamp.
        /// </summary>
        internal DateTimeOffset ReevaluatePhenotypeSnapshotOffset() =>
            _clock.UtcNow + _delays.CheckPhenotypeSnapshotDelay;

        internal DateTimeOffset ReevaluateAllowRestartForUpdateOffset() =>
            _clock.UtcNow + _delays.ServiceRestartCooldownDelay;

        internal DateTimeOffset ReevaluateAfterDelayForOutOfBandMaintenanceOffset(
            DateTimeOffset lastUserActivityTime) =>
            lastUserActivityTime + _delays.DelayForOutOfBandMaintenance;

        internal DateTimeOffset ReevaluateAfterOutOfBandMaintenanceOffset(
            DateTimeOffset maintenanceStartTime) =>
            maintenanceStartTime + _delays.MinimumMaintenanceWindowLength;

        internal DateTimeOffset ReevaluateAfterOutOfBandMaintenanceInstallOffset(
            DateTimeOffset maintenanceStartTime) =>
            maintenanceStartTime + _delays.MaximumMaintenanceWindowLength;

        internal DateTimeOffset ReevaluateEmulatorInUseStageAfterBootedOffset(
            DateTimeOffset emulatorReadyTime) =>
            emulatorReadyTime + _delays.ExitEmulatorInUseStageAfterBootedDelay;

        internal DateTimeOffset ReevaluateRecentAppInstallOffset(
            DateTimeOffset libraryModificationTime) =>
            libraryModificationTime + _delays.UserInitiatedAppInstallWindowLength;

        internal DateTimeOffset ReevaluateInactiveAfterDeepIdleWindow(
            DateTimeOffset evaluationTime) =>
            evaluationTime + _delays.DeepIdleStageWindowLength;

        internal bool WithinServiceStartingWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ServiceStartingDelay);

        internal bool WithinClientChangeWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ClientChangeDelay);

        internal bool WithinEmulatorInUseStageAfterUseWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ExitEmulatorInUseStageAfterUseDelay);

        internal bool WithinEmulatorInUseStageAfterBootedWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ExitEmulatorInUseStageAfterBootedDelay);

        internal bool WithinUserInitiatedAppInstallWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.UserInitiatedAppInstallWindowLength);

        internal bool WithinActiveOtherStageWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ExitActiveOtherStageDelay);

        /// <summary>
        /// Uses the same sum as ReevaluateIdleStageOffset, so this window closes at the moment that
        /// method returns.
        /// </summary>
        internal bool WithinIdleStageWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ExitActiveOtherStageDelay + _delays.MinimumMaintenanceWindowLength);

        internal bool WithinMaxIdleStageWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ExitActiveOtherStageDelay + _delays.MaximumMaintenanceWindowLength);

        internal bool WithinDelayForOutOfBandMaintenanceWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.DelayForOutOfBandMaintenance);

        internal bool WithinOutOfBandMaintenanceWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.MinimumMaintenanceWindowLength);

        internal bool WithinOutOfBandMaintenanceInstallWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.MaximumMaintenanceWindowLength);

        internal bool WithinDeepIdleStageWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.DeepIdleStageWindowLength);

        internal bool WithinServiceRestartCooldownWindow(DateTimeOffset timestamp) =>
            Before(timestamp + _delays.ServiceRestartCooldownDelay);

        /// <summary>
        /// True only while now plus 16 ms is strictly earlier than the deadline. With a deadline of
        /// 10:00:00.000 and now at 09:59:59.990, the sum is 10:00:00.006, which is not earlier, so
        /// the window already reads as closed; at 09:59:59.980 the sum is 09:59:59.996 and the
        /// window is still open.
        /// </summary>
        private bool Before(DateTimeOffset dateTimeOffset) =>
            _clock.UtcNow + _systemClockResolution < dateTimeOffset;
    }
}
