using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Represents an object that can process commands to transition the service to different stages.
/// </summary>
public interface IStageManager
{
    /// <summary>
    /// Dispatches a command to the stage manager.
    /// </summary>
    /// <typeparam name="TArgs">The type of the command payload.</typeparam>
    /// <param name="action">The command action to execute.</param>
    /// <param name="args">Command-specific arguments.</param>
    void Dispatch<TArgs>(Action<TArgs> action, TArgs args);

    /// <summary>
    /// Ensures the program has reached Runnable in its lifecycle.
    /// </summary>
    /// <param name="waitForDispatch">True to wait for the stage manager to process the request.</param>
    void EnsureRunnable(bool waitForDispatch = true);

    /// <summary>
    /// Returns true if the program is in Background stage.
    /// </summary>
    bool IsBackground();

    /// <summary>
    /// Ensures the program has reached Visible stage.
    /// </summary>
    void EnsureVisible();

    /// <summary>
    /// Returns true if the program is in Visible stage.
    /// </summary>
    bool IsVisible();

    /// <summary>
    /// Waits until the program has reached Visible stage.
    /// </summary>
    Task WaitUntilVisibleAsync(System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// Ensures the program has reached EmulatorCompatible stage.
    /// </summary>
    void EnsureEmulatorCompatible();

    /// <summary>
    /// Returns true if the program is in EmulatorCompatible stage.
    /// </summary>
    bool IsEmulatorCompatible();

    /// <summary>
    /// Returns a task that will wait until the Emulator is Compatible
    /// </summary>
    Task WaitUntilEmulatorCompatibleAsync(System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// Returns an BssProgramStage that represents the current program stage.
    /// Generally used to emit events based on program stages.
    /// </summary>
    BssProgramStage CurrentStageToEventDescriptor();
}
