namespace Google.Play.Games.Observables;

/// <summary>
/// Extension methods of the observables (<see cref="MutableProtoObservable{T}"/> and every other
/// <see cref="IAsyncObservable{T}"/>): following parts of the state, waiting for a state, and
/// deriving observables.
/// </summary>
public static class MutableProtoObservableExtensions
{
    /// <summary>
    /// Every change of the part of the state picked by <paramref name="selector"/>, in order,
    /// starting with its value now. By default a change is a value not equal to the one before;
    /// <paramref name="changeDetector"/> can say otherwise.
    /// </summary>
    public static AsyncStateChangeEnumerable<TSelected> AllChangesOfAsync<T, TSelected>(
        this IAsyncObservable<T> state, Func<T, TSelected> selector, CancellationToken cancellationToken = default,
        ChangeDetector<TSelected>? changeDetector = null) =>
        StandardSubscriptionMethods.AllChangesOfAsync(state, selector, cancellationToken, changeDetector);

    /// <summary>Every change of the whole state, as <see cref="IAsyncObservable{T}.AllChangesAsync"/>.</summary>
    public static AsyncStateChangeEnumerable<T> AllChangesOfAsync<T>(this IAsyncObservable<T> state,
        CancellationToken cancellationToken) => state.AllChangesAsync(cancellationToken);

    /// <summary>
    /// Like <see cref="AllChangesOfAsync{T, TSelected}"/>, but a subscriber still busy with one
    /// change only gets the latest value when it asks for the next. With
    /// <paramref name="checkingInterval"/>, it asks at most once per interval, so quick runs of
    /// changes come as one.
    /// </summary>
    public static AsyncStateChangeEnumerable<TSelected> LatestChangesOfAsync<T, TSelected>(
        this IAsyncObservable<T> state, Func<T, TSelected> selector, CancellationToken cancellationToken = default,
        ChangeDetector<TSelected>? changeDetector = null, TimeSpan? checkingInterval = null) =>
        StandardSubscriptionMethods.LatestChangesOfAsync(state, selector, cancellationToken, changeDetector, checkingInterval);

    /// <summary>Completes with the first state (now or later) for which <paramref name="predicate"/> holds.</summary>
    public static async Task<T> WaitUntil<T>(this IAsyncObservable<T> state, Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        await foreach (T current in state.LatestChangesAsync(cancellationToken).ConfigureAwait(false))
        {
            if (predicate(current))
            {
                return current;
            }
        }

        throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Waits for a state for which <paramref name="predicate"/> holds: true when one came within
    /// <paramref name="timeout"/>, false when the time ran out. Cancelling <paramref name="cancellationToken"/>
    /// throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<bool> WaitUntil<T>(this IAsyncObservable<T> state, Func<T, bool> predicate,
        TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await state.WaitUntil(predicate, timeoutSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>As <see cref="WaitUntil{T}(IAsyncObservable{T}, Func{T, bool}, TimeSpan, CancellationToken)"/>, with the timeout in milliseconds.</summary>
    public static Task<bool> WaitUntil<T>(this IAsyncObservable<T> state, Func<T, bool> predicate,
        double timeoutMs, CancellationToken cancellationToken = default) =>
        state.WaitUntil(predicate, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken);

    /// <summary>An observable of <paramref name="selector"/> applied to the state of <paramref name="source"/>.</summary>
    public static IStateObservable<TResult> Map<T, TResult>(this IAsyncObservable<T> source, Func<T, TResult> selector) =>
        StandardOperators.Map(source, selector);

    /// <summary>An observable of <paramref name="combiner"/> applied to the states of both sources.</summary>
    public static IStateObservable<TResult> Combine<T1, T2, TResult>(this IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2, Func<T1, T2, TResult> combiner) =>
        StandardOperators.Combine(source1, source2, combiner);

    /// <summary>An observable of <paramref name="combiner"/> applied to the states of the 3 sources.</summary>
    public static IStateObservable<TResult> Combine<T1, T2, T3, TResult>(this IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2, IAsyncObservable<T3> source3, Func<T1, T2, T3, TResult> combiner) =>
        StandardOperators.Combine(source1, source2, source3, combiner);
}
