using System;

namespace Google.Hpe.Service.Runtime;

/// <summary>
/// Defines constant timing-related delays of the Service Lifecycle Timings module.
/// </summary>
public interface ILifecycleTimingsDelays
{
    /// <summary>
    /// Gets the service startup delay.
    /// </summary>
    TimeSpan ServiceStartingDelay { get; }

    /// <summary>
    /// Returns the delay between when the client changes and when we recompute service state.
    /// </summary>
    TimeSpan ClientChangeDelay { get; }

    /// <summary>
    /// Return the delay after EmulatorInUse maintenance window is used
    /// before exiting the service.
    /// </summary>
    TimeSpan ExitEmulatorInUseStageAfterUseDelay { get; }

    /// <summary>
    /// Return the delay after EmulatorInUse maintenance window has been in EmulatorBooted stage (immediately after boot)
    /// before exiting the service.
    /// </summary>
    TimeSpan ExitEmulatorInUseStageAfterBootedDelay { get; }

    /// <summary>
    /// Return the delay after EmulatorInUse maintenance window in Boot or Booted stage (i.e a new phone was added)
    /// before exiting the service.
    /// </summary>
    TimeSpan ExitActiveOtherStageDelay { get; }

    /// <summary>
    /// Gets the minimum length of the maintenance window that indicates that we've started servicing a use-case.
    /// (Nominally, a game launch in some form.)
    /// I.e. the window after a game launch for which an emulator hanging service shutdown should be delayed.
    /// </summary>
    /// <remarks>Non-zero value ensures that such use-cases are given time to complete before the service is shut down.</remarks>
    TimeSpan MinimumMaintenanceWindowLength { get; }

    /// <summary>
    /// Gets the maximum length of the maintenance window that indicates that we've started servicing a use-case.
    /// (Nominally, a game launch in some form.)
    /// I.e. the window after a game launch for which an emulator hanging service shutdown should be delayed.
    /// </summary>
    /// <remarks>
    /// The window cannot be indefinite to prevent a lone service from live-locking itself by being kept hanging indefinitely,
    /// preventing updates. This value can be set to <see cref="TimeSpan.Zero"/> to guarantee that neither the pre-awake sentinel,
    /// nor the Emulator Game Use use-cases affect the service shutdown path.
    /// </remarks>
    TimeSpan MaximumMaintenanceWindowLength { get; }

    /// <summary>
    /// Gets the delay before preparing for the phenotype snapshot and checking for phenotype change.
    /// </summary>
    TimeSpan CheckPhenotypeSnapshotDelay { get; }

    /// <summary>
    /// Gets the delay for out-of-band maintenance operations such as triggering DroidGuard.
    /// </summary>
    TimeSpan DelayForOutOfBandMaintenance { get; }

    /// <summary>
    /// Gets the maximum maintenance window length for user-initiated app installs.
    /// </summary>
    TimeSpan UserInitiatedAppInstallWindowLength { get; }

    /// <summary>
    /// Default time to revaluate the lifecycle timings if the lifecycle timings are not going to trigger an appropriate re-evaluation.
    /// </summary>
    TimeSpan DefaultRevaluationDelay { get; }

    /// <summary>
    /// Gets the maximum maintenance window for the deep idle stage after awake for updates.
    /// </summary>
    TimeSpan DeepIdleStageWindowLength { get; }

    /// <summary>
    /// Gets the delay between service restart attempts.
    /// </summary>
    TimeSpan ServiceRestartCooldownDelay { get; }
}
