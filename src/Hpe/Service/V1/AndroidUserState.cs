using System.Linq;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// State of one Android user in the guest: its accounts, apps and running tasks.
    /// </summary>
    public sealed partial class AndroidUserState
    {
        /// <summary>
        /// The user's running task that is in the foreground, or null when none is (or the guest
        /// has not reported its tasks yet).
        /// </summary>
        public AndroidTasks.Types.RunningTask? GetForegroundTask() =>
            Tasks?.RunningTasks.FirstOrDefault(task => task.IsForeground);
    }
}
