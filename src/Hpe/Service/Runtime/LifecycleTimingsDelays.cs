/*
 * Supplies the lifecycle delays from the lifecycle feature of the experiment flags, converting
 * each seconds value into a TimeSpan. Flag-backed values go through the flags controller on every
 * property access, so they reflect whatever Flags holds at that moment. The install window, the
 * default reevaluation delay and the restart cooldown are fixed instead. The nested Factory builds
 * one instance per controller and matches the delays factory that LifecyclePolicy takes.
 */
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;

using System;

namespace Google.Hpe.Service.Runtime
{
    public readonly struct LifecycleTimingsDelays : ILifecycleTimingsDelays
    {
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;

        [AutoFactory(
            FactoryBaseType = typeof(ILifecycleTimingsDelaysFactory),
            ReturnType = typeof(ILifecycleTimingsDelays))]
        public LifecycleTimingsDelays(IPhenotypeFlagsController phenotypeFlagsController)
        {
            // Stored as given; the controller is first used when a flag-backed delay is read.
            _phenotypeFlagsController = phenotypeFlagsController;
        }

        private Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types.Features.Types.LifecycleFeature
            LifecycleFeature => _phenotypeFlagsController.Flags.LifecycleFeature;

        public TimeSpan ServiceStartingDelay =>
            TimeSpan.FromSeconds(LifecycleFeature.ServiceStartingWindowLengthSec);

        public TimeSpan ClientChangeDelay =>
            TimeSpan.FromSeconds(LifecycleFeature.ClientChangeWindowLengthSec);

        public TimeSpan ExitEmulatorInUseStageAfterUseDelay =>
            TimeSpan.FromSeconds(LifecycleFeature.ExitEmulatorInUseStageAfterUseDelayLengthSec);
        public TimeSpan ExitEmulatorInUseStageAfterBootedDelay =>
            TimeSpan.FromSeconds(LifecycleFeature.ExitEmulatorInUseStageAfterReadyDelayLengthSec);

        public TimeSpan ExitActiveOtherStageDelay =>
            TimeSpan.FromSeconds(LifecycleFeature.ExitActiveOtherStageLengthSec);
        public TimeSpan MinimumMaintenanceWindowLength =>
            TimeSpan.FromSeconds(LifecycleFeature.MinimumMaintenanceWindowLengthSec);
        /// <summary>
        /// There is no separate maximum flag: the maximum is twice the minimum, so a minimum of 900
        /// s gives 1800 s.
        /// </summary>
        public TimeSpan MaximumMaintenanceWindowLength =>
            TimeSpan.FromSeconds(LifecycleFeature.MinimumMaintenanceWindowLengthSec * 2);
        public TimeSpan CheckPhenotypeSnapshotDelay =>
            TimeSpan.FromSeconds(LifecycleFeature.CheckPhenotypeSnapshotDelayLengthSec);
        public TimeSpan DelayForOutOfBandMaintenance =>
            TimeSpan.FromSeconds(LifecycleFeature.OutOfBandMaintenanceDelayLengthSec);
        /// <summary>
        /// This value and the other two fixed delays below do not depend on the flags; they are set
        /// when the constructor runs.
        /// </summary>
        public TimeSpan UserInitiatedAppInstallWindowLength { get; } = TimeSpan.FromSeconds(60); // 1 min

        public TimeSpan DefaultRevaluationDelay { get; } = TimeSpan.FromMinutes(5);

        public TimeSpan DeepIdleStageWindowLength =>
            TimeSpan.FromSeconds(LifecycleFeature.EvaluateDeepIdleStageDelayLengthSec);

        public TimeSpan ServiceRestartCooldownDelay { get; } = TimeSpan.FromHours(1);

        public class Factory : ILifecycleTimingsDelaysFactory
        {
            public ILifecycleTimingsDelays Create(IPhenotypeFlagsController phenotypeFlagsController) =>
                new LifecycleTimingsDelays(phenotypeFlagsController);
        }
    }
}
