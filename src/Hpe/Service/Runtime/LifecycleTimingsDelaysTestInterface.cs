/*
 * Wraps a LifecycleTimingsDelays so individual delays can be replaced while the rest keep their
 * flag-driven or fixed values. Each delay has a nullable override with a public setter and a
 * private getter. The matching property returns the override when it has a value and otherwise
 * asks the wrapped instance. Because it implements the same ILifecycleTimingsDelays, it can be
 * handed to LifecycleTimings in place of the real delays.
 */
using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// This is a mutable struct, so overrides must be set on the same variable that is later passed
    /// on. Passing it copies the value, and later sets on the original are not seen by the copy.
    /// </summary>
    public struct LifecycleTimingsDelaysTestInterface : ILifecycleTimingsDelays
    {
        private readonly LifecycleTimingsDelays _inner;

        public LifecycleTimingsDelaysTestInterface(LifecycleTimingsDelays inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Write-only from outside; setting null makes the property fall back to the wrapped value
        /// again.
        /// </summary>
        public TimeSpan? ServiceStartingDelayOverride { private get; set; }

        public TimeSpan ServiceStartingDelay => ServiceStartingDelayOverride ?? _inner.ServiceStartingDelay;

        public TimeSpan? ClientChangeDelayOverride { private get; set; }

        public TimeSpan ClientChangeDelay => ClientChangeDelayOverride ?? _inner.ClientChangeDelay;

        public TimeSpan? ExitEmulatorInUseStageAfterUseDelayOverride { private get; set; }

        public TimeSpan ExitEmulatorInUseStageAfterUseDelay =>
            ExitEmulatorInUseStageAfterUseDelayOverride ?? _inner.ExitEmulatorInUseStageAfterUseDelay;

        public TimeSpan? ExitEmulatorInUseStageAfterBootedDelayOverride { private get; set; }

        public TimeSpan ExitEmulatorInUseStageAfterBootedDelay =>
            ExitEmulatorInUseStageAfterBootedDelayOverride ??
            _inner.ExitEmulatorInUseStageAfterBootedDelay;

        public TimeSpan? ExitActiveOtherStageDelayOverride { private get; set; }

        public TimeSpan ExitActiveOtherStageDelay =>
            ExitActiveOtherStageDelayOverride ?? _inner.ExitActiveOtherStageDelay;

        public TimeSpan? MinimumMaintenanceWindowLengthOverride { private get; set; }

        public TimeSpan MinimumMaintenanceWindowLength =>
            MinimumMaintenanceWindowLengthOverride ?? _inner.MinimumMaintenanceWindowLength;

        public TimeSpan? MaximumMaintenanceWindowLengthOverride { private get; set; }

        /// <summary>
        /// Overriding the minimum window does not change this value; the wrapped maximum stays at
        /// twice the flag minimum unless this override is also set.
        /// </summary>
        public TimeSpan MaximumMaintenanceWindowLength =>
            MaximumMaintenanceWindowLengthOverride ?? _inner.MaximumMaintenanceWindowLength;

        public TimeSpan? CheckPhenotypeSnapshotDelayOverride { private get; set; }

        public TimeSpan CheckPhenotypeSnapshotDelay =>
            CheckPhenotypeSnapshotDelayOverride ?? _inner.CheckPhenotypeSnapshotDelay;

        public TimeSpan? DelayForOutOfBandMaintenanceOverride { private get; set; }

        public TimeSpan DelayForOutOfBandMaintenance =>
            DelayForOutOfBandMaintenanceOverride ?? _inner.DelayForOutOfBandMaintenance;

        public TimeSpan? UserInitiatedAppInstallWindowLengthOverride { private get; set; }

        public TimeSpan UserInitiatedAppInstallWindowLength =>
            UserInitiatedAppInstallWindowLengthOverride ?? _inner.UserInitiatedAppInstallWindowLength;

        public TimeSpan? DefaultRevaluationDelayOverride { private get; set; }

        public TimeSpan DefaultRevaluationDelay =>
            DefaultRevaluationDelayOverride ?? _inner.DefaultRevaluationDelay;

        /// <summary>
        /// Serves as the override for the deep idle window despite lacking the Override suffix, and
        /// works like the other overrides.
        /// </summary>
        public TimeSpan? DefaultDeepIdleStageWindowLength { private get; set; }

        public TimeSpan DeepIdleStageWindowLength =>
            DefaultDeepIdleStageWindowLength ?? _inner.DeepIdleStageWindowLength;

        public TimeSpan? ServiceRestartCooldownDelayOverride { private get; set; }

        public TimeSpan ServiceRestartCooldownDelay =>
            ServiceRestartCooldownDelayOverride ?? _inner.ServiceRestartCooldownDelay;
    }
}
