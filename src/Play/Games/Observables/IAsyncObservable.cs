namespace Google.Play.Games.Observables;

/// <summary>
/// A state that changes over time and can be read now or followed change by change. A state equal
/// to the default value of <typeparamref name="T"/> (null, 0) counts as "no state yet": readers that
/// wait for a state (<see cref="GetCurrentStateAsync"/>, the change streams) wait for the first
/// other value.
/// </summary>
public interface IAsyncObservable<T>
{
    /// <summary>The lock every change of this state is made under.</summary>
    object SyncRoot { get; }

    /// <summary>Test hooks of this observable.</summary>
    IAsyncObservableTestInterface<T> ForTests { get; }

    /// <summary>The current state, or the default value when there is none yet.</summary>
    T GetCurrentState();

    /// <summary>Gives the current state; false when there is none yet.</summary>
    bool TryGetCurrentState(out T state);

    /// <summary>Completes with the current state as soon as there is one.</summary>
    Task<T> GetCurrentStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Every change of the state, in order, starting with the current state. Changes that leave the
    /// state equal to the one seen before are not reported.
    /// </summary>
    AsyncStateChangeEnumerable<T> AllChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Like <see cref="AllChangesAsync"/>, but a subscriber that is still busy with one change
    /// only sees the latest state when it asks for the next one.
    /// </summary>
    AsyncStateChangeEnumerable<T> LatestChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Calls <paramref name="onState"/> with the current state and then with every new state, in
    /// order, under <see cref="SyncRoot"/>, until the returned handle is disposed.
    /// </summary>
    IDisposable Subscribe(Action<T> onState);
}
