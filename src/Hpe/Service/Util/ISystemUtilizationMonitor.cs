namespace Google.Hpe.Service.Util;

using System;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Runtime;

/// <summary>
/// Interface to any artifact that needs to be monitored for utilization metrics (i.e disk space, RAM, etc)
/// </summary>
public interface ISystemUtilizationMonitor : IDisposable, IEagerService<Scoping.BssStages.Runnable>
{
    /// <summary>
    /// Receive and handle a Runtime Lifecycle signal. It is expected that the lifecycle will see
    /// the Paused stage for when users are notified of graceful shut down of the game system or
    /// Stopped stage for when any in-progress VMA operations are completed and the VM is going to
    /// be stopped.
    /// </summary>
    /// <param name="lifecycleStage">The current stage of lifecycle. This becomes the internal
    /// stage for the system monitor, so if the event occurs late, such as after a timeout or
    /// after the monitor has been managed for a while, it is safe to call.</param>
    void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage);
}
