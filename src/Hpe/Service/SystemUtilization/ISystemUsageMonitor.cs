namespace Google.Hpe.Service.SystemUtilization;

using System;
using Google.Hpe.Service.Runtime;

/// <summary>
/// Interface to an instance of SystemUsageMonitor
/// </summary>
public interface ISystemUsageMonitor : IDisposable
{
    /// <summary>
    /// Start monitoring the system.
    /// </summary>
    /// <param name="monitorInterval">
    /// How frequently we check the system's hardware data usage.
    /// </param>
    /// <returns>Returns a boolean indicating whether the system monitoring is watching or not.</returns>
    bool Start(TimeSpan? monitorInterval = null);

    /// <summary>
    /// Receive and handle a Runtime Lifecycle signal. It is expected that the lifecycle will see
    /// the Paused stage for when users are notified of graceful shut down of the game system or
    /// Stopped stage for when any in-progress VME operations are completed and the VM is going to
    /// be stopped.
    /// </summary>
    /// <param name="lifecycleStage">The current stage of lifecycle. This becomes the new internal
    /// stage in the system monitor.</param>
    void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage);
}
