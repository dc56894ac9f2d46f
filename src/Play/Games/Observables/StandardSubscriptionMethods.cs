namespace Google.Play.Games.Observables;

/// <summary>
/// The subscriptions the extension methods in <see cref="MutableProtoObservableExtensions"/> are made
/// of, as plain static methods.
/// </summary>
public static class StandardSubscriptionMethods
{
    /// <summary>
    /// Every change of the part of <paramref name="state"/> picked by <paramref name="selector"/>,
    /// in order, starting with its value now. By default a change is a value not equal to the one
    /// before; <paramref name="changeDetector"/> can say otherwise.
    /// </summary>
    public static AsyncStateChangeEnumerable<TSelected> AllChangesOfAsync<T, TSelected>(
        IAsyncObservable<T> state, Func<T, TSelected> selector, CancellationToken invalidationToken = default,
        ChangeDetector<TSelected>? changeDetector = null) =>
        AsyncStateChangeEnumerable<TSelected>.Create(state, selector, changeDetector, false, null, invalidationToken);

    /// <summary>
    /// Like <see cref="AllChangesOfAsync{T, TSelected}"/>, but a subscriber still busy with one
    /// change only gets the latest value when it asks for the next. With
    /// <paramref name="checkingInterval"/>, it asks at most once per interval, so quick runs of
    /// changes come as one.
    /// </summary>
    public static AsyncStateChangeEnumerable<TSelected> LatestChangesOfAsync<T, TSelected>(
        IAsyncObservable<T> state, Func<T, TSelected> selector, CancellationToken invalidationToken = default,
        ChangeDetector<TSelected>? changeDetector = null, TimeSpan? checkingInterval = null) =>
        AsyncStateChangeEnumerable<TSelected>.Create(state, selector, changeDetector, true, checkingInterval,
            invalidationToken);

    /// <summary>Every change of the whole of <paramref name="state"/>, as <see cref="IAsyncObservable{T}.AllChangesAsync"/>.</summary>
    public static AsyncStateChangeEnumerable<T> AllChangesAsync<T>(IAsyncObservable<T> state,
        CancellationToken invalidationToken = default) => state.AllChangesAsync(invalidationToken);
}
