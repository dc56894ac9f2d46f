namespace Google.Play.Games.SystemTaskScheduler;

using System.Threading.Tasks;

/// <summary>
/// Scheduler for tasks on the system and pass credentials to run the task as a service.
/// </summary>
public interface ITaskScheduleManager
{
    /// <summary>
    /// Create a task on the system that will launch the game service using the specified credentials.
    /// Creating the task is idempotent, calling the method more than once for the same username will
    /// result in the task being updated to match the inputs if any properties have changed.
    /// </summary>
    /// <param name="userName">The domain\username to use when launching the process.</param>
    /// <param name="executablePath">The path to the executable to run on task launch.</param>
    Task CreateOrUpdateTaskAsync(string userName, string executablePath);

    /// <summary>
    /// Delete the scheduled task in the system.  This is useful when the game service is scheduled to run
    /// manually by an administrator instead of as a service delegated to a user account.
    /// </summary>
    Task DeleteTaskAsync();
}
