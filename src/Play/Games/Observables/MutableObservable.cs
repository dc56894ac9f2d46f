using System.Diagnostics;

namespace Google.Play.Games.Observables;

/// <summary>
/// A state its owner replaces with <see cref="Commit"/>; everyone else reads it or follows its
/// changes. Subscribers are told about each committed state in commit order.
/// </summary>
public class MutableObservable<T> : AsyncObservable<T>
{
    private readonly object _syncRoot;
    private readonly List<Action<T>> _listeners = new();
    private readonly bool _isDebugMessagingEnabled;
    private T _state;

    /// <param name="currentState">The first state; the default value means none yet.</param>
    /// <param name="syncRoot">A lock to share with other state, or null for an own one.</param>
    /// <param name="isDebugMessagingEnabled">Writes each commit to the debug output.</param>
    public MutableObservable(T currentState = default!, object? syncRoot = null,
        bool isDebugMessagingEnabled = false)
    {
        _syncRoot = syncRoot ?? new object();
        _state = ObservableUtil.CopyOf(currentState);
        _isDebugMessagingEnabled = isDebugMessagingEnabled;
    }

    public override object SyncRoot => _syncRoot;

    protected override T ReadState() => _state;

    /// <summary>Stores <paramref name="state"/> without telling anyone. Called under <see cref="SyncRoot"/>.</summary>
    private protected void SetStateQuietly(T state) => _state = state;

    /// <summary>
    /// Replaces the state with a copy of <paramref name="newState"/> and tells the subscribers.
    /// </summary>
    /// <param name="callerInfo">Who commits, for the debug output.</param>
    /// <param name="isDebugMessagingEnabled">Writes this commit to the debug output.</param>
    public void Commit(T newState, object? callerInfo = null, bool isDebugMessagingEnabled = false)
    {
        lock (_syncRoot)
        {
            if (_isDebugMessagingEnabled || isDebugMessagingEnabled)
            {
                Debug.WriteLine($"{GetType().Name}<{typeof(T).Name}> commit by {callerInfo ?? "unknown"}: {newState}");
            }

            WriteState(ObservableUtil.CopyOf(newState));
        }
    }

    public override IDisposable Subscribe(Action<T> onState)
    {
        lock (_syncRoot)
        {
            _listeners.Add(onState);
            onState(ReadState());
        }

        return new Subscription(() =>
        {
            lock (_syncRoot)
            {
                _listeners.Remove(onState);
            }
        });
    }

    /// <summary>Stores <paramref name="state"/>, which nobody else holds. Called under <see cref="SyncRoot"/>.</summary>
    private protected virtual void WriteState(T state)
    {
        _state = state;
        Notify(state);
    }

    /// <summary>Tells every subscriber about <paramref name="state"/>. Called under <see cref="SyncRoot"/>.</summary>
    private protected void Notify(T state)
    {
        foreach (var listener in _listeners.ToArray())
        {
            listener(state);
        }
    }
}
