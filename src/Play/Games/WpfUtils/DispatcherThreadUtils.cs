using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Google.Play.Games.WpfUtils;

/// <summary>
/// Helpers for work on a dispatcher's thread.
/// </summary>
public static class DispatcherThreadUtils
{
    /// <summary>
    /// Starts the task made by <paramref name="taskFactory"/> and waits for it on the calling
    /// dispatcher thread while that dispatcher keeps processing messages in a nested frame, so the
    /// thread does not look hung.
    /// </summary>
    /// <returns>True if the task ran to completion; false if it faulted or was cancelled.</returns>
    public static bool RunFramed(Func<Task> taskFactory)
    {
        ArgumentNullException.ThrowIfNull(taskFactory);

        var task = taskFactory();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            // Setting Continue wakes the dispatcher, so the frame ends as soon as the task does.
            task.ContinueWith(_ => frame.Continue = false, System.Threading.Tasks.TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }

        // Reading the exception marks it observed; the result alone reports the failure.
        _ = task.Exception;
        return task.IsCompletedSuccessfully;
    }
}
