using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Helpers for tasks and task completion sources.
    /// </summary>
    public static class AsyncExtensions
    {
        /// <summary>
        /// Waits for the source's task as its owner: if <paramref name="cancellationToken"/> is
        /// cancelled first, the source itself is completed as cancelled, so a result that arrives
        /// later is dropped, and the wait throws <see cref="OperationCanceledException"/>.
        /// </summary>
        public static async Task<T> WaitAsOwnerAsync<T>(
            this TaskCompletionSource<T> source,
            CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() => source.TrySetCanceled(cancellationToken)))
            {
                return await source.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Like <see cref="WaitAsOwnerAsync{T}(TaskCompletionSource{T}, CancellationToken)"/>,
        /// where running out of <paramref name="timeout"/> cancels as well.
        /// </summary>
        public static async Task<T> WaitAsOwnerAsync<T>(
            this TaskCompletionSource<T> source,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            return await source.WaitAsOwnerAsync(timeoutSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for <paramref name="task"/> until <paramref name="cancellationToken"/> is cancelled, which throws
        /// <see cref="OperationCanceledException"/>; the task itself goes on running.
        /// </summary>
        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) =>
            task.WaitAsync(cancellationToken);

        /// <summary>
        /// Waits for <paramref name="task"/> for at most <paramref name="timeout"/>: true if it
        /// completed in time (in any state; its result or exception stays on the task), false on
        /// timeout. The task itself goes on running. Throws <see cref="OperationCanceledException"/>
        /// when <paramref name="cancellationToken"/> is cancelled first.
        /// </summary>
        public static async Task<bool> CompletesWithinAsync(
            this Task task,
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (task.IsCompleted)
            {
            }
            catch (TimeoutException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Queues <paramref name="next"/> behind <paramref name="task"/>: it starts once the task has
        /// ended, whatever its outcome, so work chained this way runs one at a time in order and a
        /// failed link does not stop the ones after it.
        /// </summary>
        public static async Task ContinueWithAsync(this Task task, Func<Task> next)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The earlier link's failure is its own; the next one still runs.
            }

            await next().ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the result of a task that has already completed successfully, without blocking.
        /// Returns false (and the default value) if it is still running, faulted or cancelled.
        /// </summary>
        public static bool TryGetCompletedResult<T>(this Task<T> task, out T result)
        {
            if (task.IsCompletedSuccessfully)
            {
                result = task.Result;
                return true;
            }

            result = default!;
            return false;
        }

        /// <summary>
        /// Whether the task has completed successfully: false while it runs, and when it faulted or
        /// was cancelled.
        /// </summary>
        public static bool IsSucceeded(this Task task) => task.IsCompletedSuccessfully;
    }
}
