namespace Google.Play.Games.Observables;

/// <summary>Helpers for running several observing loops side by side.</summary>
public static class Tasks
{
    /// <summary>
    /// Completes when all <paramref name="tasks"/> have completed, or faults as soon as one of them
    /// faults (with that task's exception), without waiting for the others.
    /// </summary>
    public static async Task WhenAllCompletedOrAnyFaulted(IEnumerable<Task> tasks)
    {
        var all = tasks.ToList();
        var pending = all.ToList();
        while (pending.Count > 0)
        {
            var finished = await Task.WhenAny(pending).ConfigureAwait(false);
            if (finished.IsFaulted)
            {
                await finished.ConfigureAwait(false);
            }

            pending.Remove(finished);
        }

        // Cancellations are reported once everything has ended.
        await Task.WhenAll(all).ConfigureAwait(false);
    }

    /// <summary>As <see cref="WhenAllCompletedOrAnyFaulted(IEnumerable{Task})"/>.</summary>
    public static Task WhenAllCompletedOrAnyFaulted(params Task[] tasks) =>
        WhenAllCompletedOrAnyFaulted((IEnumerable<Task>)tasks);
}
