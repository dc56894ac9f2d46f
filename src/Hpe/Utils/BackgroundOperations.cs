using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Fire-and-forget work: tasks handed here are not awaited by their starter. A fault is
    /// observed here so it never surfaces later as an unobserved task exception; the starter is
    /// expected to report its own failures inside the task.
    /// </summary>
    public static class BackgroundOperations
    {
        /// <summary>
        /// Takes ownership of <paramref name="task"/> and returns it, so a caller may still await
        /// it.
        /// </summary>
        public static Task Add(Task task)
        {
            Require.NotNull(task);
            task.ContinueWith(
                static t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                System.Threading.Tasks.TaskScheduler.Default);
            return task;
        }
    }
}
