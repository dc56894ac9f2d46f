using Google.Play.Games.Logging;

namespace Google.Hpe.Utils.Timing;

/// <summary>
/// Keeps the tasks started in the background and not awaited by their starter, so that they can
/// be counted and awaited. A task leaves the collection when it completes; a failure is logged.
/// </summary>
public sealed class BackgroundTaskCollection
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly object _lock = new();
    private readonly HashSet<Task> _tasks = new();

    /// <summary>
    /// The number of added tasks still running.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _tasks.Count;
            }
        }
    }

    /// <summary>
    /// Adds a task; it is removed, and a failure logged, when it completes.
    /// </summary>
    public void Add(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        lock (_lock)
        {
            _tasks.Add(task);
        }

        task.ContinueWith(OnCompleted, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Completes when every task added so far, and every task they add before completing, has
    /// completed (in any state).
    /// </summary>
    public async Task WhenAllAsync()
    {
        while (true)
        {
            Task[] running;
            lock (_lock)
            {
                running = _tasks.Where(t => !t.IsCompleted).ToArray();
            }

            if (running.Length == 0)
            {
                return;
            }

            await Task.WhenAll(running.Select(t => t.ContinueWith(_ => { }, System.Threading.Tasks.TaskScheduler.Default)))
                .ConfigureAwait(false);
        }
    }

    private void OnCompleted(Task task)
    {
        lock (_lock)
        {
            _tasks.Remove(task);
        }

        if (task.IsFaulted)
        {
            _log.Warn($"Background task failed: {task.Exception!.GetBaseException():full}");
        }
    }
}
