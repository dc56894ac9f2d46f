using System;
using System.Threading.Tasks;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Runs the application's loop and ends it: an exit request first runs the registered exit tasks,
/// then shuts the application down, and leaves the <see cref="ExitOptions"/> that say what to do
/// once the program has torn down.
/// </summary>
public interface IExitService
{
    /// <summary>How the program exits, and what it does afterwards.</summary>
    enum ExitType
    {
        /// <summary>Exits with an error exit code; nothing follows.</summary>
        Default,

        /// <summary>Exits with exit code 0 (for example a background launch with no work left).</summary>
        NormalExit,

        /// <summary>Exits with exit code 0 at the user's request.</summary>
        GracefulWithoutErrorCode,

        /// <summary>Exits with an error exit code without having shown an error.</summary>
        Quiet,

        /// <summary>Exits with an error exit code after an error was shown to the user.</summary>
        LauncherBlocking,

        /// <summary>Exits without the user asking, and starts again quietly (after an update).</summary>
        Forced,

        /// <summary>Exits and starts the bootstrapper, which applies the update and starts the service.</summary>
        Update,

        /// <summary>Exits and starts the bootstrapper, which applies the staged installation.</summary>
        RestartAndUpdate,

        /// <summary>Exits and restarts the PC.</summary>
        Restart,

        /// <summary>Exits and restarts the PC.</summary>
        Reboot,

        /// <summary>Exits and restarts the PC so that the hypervisor turns on.</summary>
        RestartHypervisorNeeded,
    }

    /// <summary>Whether an exit has been requested; it stays true once set.</summary>
    bool ExitAppCalled { get; }

    /// <summary>
    /// What to do once the program has torn down; the default value until an exit is requested.
    /// </summary>
    ExitOptions ExitOptions { get; }

    /// <summary>
    /// Registers work to run when the program exits. Exit tasks run one after another, the last
    /// registered first; a failing task is logged and the others still run.
    /// </summary>
    void AddExitTask(Func<Task> exitTask);

    /// <summary>
    /// Requests the exit: runs the exit tasks, then shuts the application down.
    /// </summary>
    /// <returns>
    /// False when the exit cannot proceed: an exit was already requested, or an update exit finds
    /// no installed bootstrapper to apply the update.
    /// </returns>
    bool ExitApp(ExitType exitType, ServiceExitReason reason);

    /// <summary>
    /// Exits because Windows ends the session. The exit tasks get at most
    /// <paramref name="timeout"/>; then the application shuts down anyway.
    /// <paramref name="onExitFinished"/> runs on the application's thread once the exit work is
    /// done. Joins an exit already in progress.
    /// </summary>
    Task ExitAppForShutdownAsync(TimeSpan timeout, Action onExitFinished);

    /// <summary>
    /// Runs the application's loop on the calling thread until the application shuts down. The
    /// process exit code is set from the exit request.
    /// </summary>
    void RunApplicationUntilExit();

    /// <summary>
    /// Exits for an uninstall: runs the given uninstall stages, then exits and waits for the exit work.
    /// </summary>
    Task ExitAppForUninstallAsync(UninstallStages newUninstallStage);
}
