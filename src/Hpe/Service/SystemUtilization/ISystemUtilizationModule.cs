namespace Google.Hpe.Service.SystemUtilization;

using Google.Hpe.Scoping;

/// <summary>
/// Interface to ensure general hardware data test artifacts exist (i.e ram, disk space, etc).
/// </summary>
public interface ISystemUtilizationModule
{
    /// <summary>
    /// Gets a static way to create system monitors scoped to owner.
    /// </summary>
    Scoped<ISystemUtilizationController> Controller { get; }

    /// <summary>
    /// Receive and handle a Runtime Lifecycle signal. It is expected that the lifecycle will see
    /// the Paused stage for when users are notified of graceful shut down of the game system or
    /// Stopped stage for when any in-progress VME operations are completed and the VM is going to
    /// be stopped.
    /// </summary>
    /// <param name="lifecycleStage">The current stage of lifecycle. These signals are propgated
    /// to the current and future system monitors created by the controller and modules.</param>
    void HandleLifecycleStage(Runtime.RuntimeModuleState.Types.LifecycleStage lifecycleStage);
}
