namespace Google.Hpe.Utils.Timing;

/// <summary>
/// Timeouts built on an <see cref="IDelayerLite"/>.
/// </summary>
public static class DelayerExtensions
{
    /// <summary>
    /// Cancels <paramref name="source"/> once <paramref name="delay"/> has passed. The returned
    /// task completes then, or earlier when the source is cancelled otherwise; a source disposed
    /// in the meantime is left alone.
    /// </summary>
    public static async Task CancelAfterAsync(this CancellationTokenSource source, IDelayerLite delayer, TimeSpan delay)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(delayer);
        CancellationToken token;
        try
        {
            token = source.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        try
        {
            await delayer.Delay(delay, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Waits for <paramref name="task"/> for at most <paramref name="timeout"/>: true if it
    /// completed (in any state; its result or exception stays on the task), false on timeout.
    /// Throws <see cref="OperationCanceledException"/> when <paramref name="cancellationToken"/>
    /// is cancelled first.
    /// </summary>
    public static async Task<bool> WaitAsync(
        this Task task, TimeSpan timeout, CancellationToken cancellationToken, IDelayerLite delayer)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(delayer);
        if (task.IsCompleted)
        {
            return true;
        }

        using var delaySource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var delayTask = delayer.Delay(timeout, delaySource.Token);
        var first = await Task.WhenAny(task, delayTask).ConfigureAwait(false);
        delaySource.Cancel();
        if (first != task)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        return first == task;
    }
}
