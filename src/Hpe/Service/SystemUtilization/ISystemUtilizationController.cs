namespace Google.Hpe.Service.SystemUtilization;

using System;
using Google.Hpe.Service.Runtime;
using Google.Play.Games.Metrics;

/// <summary>
/// An interface for creating SystemUsageMonitors
/// </summary>
public interface ISystemUtilizationController : IDisposable
{
    /// <summary>
    /// Monitor the disk usage for a disk.
    /// Useful for disks holding Android data disk images like system.img/super.img or missing disk images in the
    /// data directory.
    /// </summary>
    /// <param name="type">The type of the data playground disk (ex: ReadOnlySystem, ReadWriteSystem, Scratch, etc)</param>
    /// <param name="path">The path to the disk</param>
    /// <returns>A new system monitor instance scoped to a specific disk.</returns>
    ISystemUsageMonitor CreateDiskMonitor(DiskArtifactType type, string path);

    /// <summary>
    /// Monitor the CPU + memory utilization of this process
    /// </summary>
    /// <returns>A new system monitor instance scoped to the current process.</returns>
    ISystemUsageMonitor CreateProcessMonitor();

    /// <summary>
    /// Receive and handle a Runtime Lifecycle signal. It is expected that the lifecycle will see
    /// the Paused stage for when users are notified of graceful shut down of the game system or
    /// Stopped stage for when any in-progress VME operations are completed and the VM is going to
    /// be stopped.
    /// </summary>
    /// <param name="lifecycleStage">The current stage of lifecycle. This becomes the new default
    /// stage for all monitors created in the future through the create factory.</param>
    void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage);
}
