using System.Diagnostics;

namespace Google.Play.Games.Observables;

/// <summary>
/// A state its owner replaces with <see cref="Commit"/>; everyone else reads it or follows its
/// changes. Subscribers are told about each committed state in commit order.
/// <para>
/// An observable created with <c>isPublishing: false</c> holds its state back from subscribers
/// (and so from everyone who waits for a state) until <see cref="StartPublishing"/>: its owner can
/// build the state in several commits and nobody sees it half-built. A write-back observable
/// (<c>writeBack: true</c>) tells its subscribers later, on the thread pool, once the committer
/// has let go of <see cref="SyncRoot"/>, and then only the latest state: commits made together
/// under the lock are seen as one change, and the committer never runs subscriber work.
/// </para>
/// </summary>
public class MutableObservable<T> : AsyncObservable<T>
{
    private readonly object _syncRoot;
    private readonly List<Action<T>> _listeners = new();
    private readonly bool _isDebugMessagingEnabled;
    private readonly bool _writeBack;
    private bool _isPublishing;
    private volatile bool _isDeliveryPending;
    private volatile bool _isDelivering;
    private T _state;
    private readonly Func<CancellationToken, Task>? _syncFunction;
    private CancellationTokenSource? _syncCancellation;

    /// <param name="currentState">The first state; the default value means none yet.</param>
    /// <param name="syncRoot">A lock to share with other state, or null for an own one.</param>
    /// <param name="isDebugMessagingEnabled">Writes each commit to the debug output.</param>
    /// <param name="writeBack">Tells subscribers later and only the latest state (see the class).</param>
    /// <param name="isPublishing">False holds the state back until <see cref="StartPublishing"/>.</param>
    public MutableObservable(T currentState = default!, object? syncRoot = null,
        bool isDebugMessagingEnabled = false, bool writeBack = false, bool isPublishing = true)
    {
        _syncRoot = syncRoot ?? new object();
        _state = ObservableUtil.CopyOf(currentState);
        _isDebugMessagingEnabled = isDebugMessagingEnabled;
        _writeBack = writeBack;
        _isPublishing = isPublishing;
    }

    /// <summary>
    /// An observable kept up to date by <paramref name="syncFunction"/>, which commits to it: the function runs
    /// while the observable has subscribers, from the first subscription until its token is cancelled when the
    /// last subscriber leaves.
    /// </summary>
    /// <param name="currentState">The first state; the default value means none yet.</param>
    /// <param name="syncFunction">Commits the states to follow, until its token is cancelled.</param>
    public MutableObservable(T currentState, Func<CancellationToken, Task> syncFunction)
        : this(currentState)
    {
        _syncFunction = syncFunction;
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

    /// <summary>
    /// Tells the subscribers the state held back so far and every later one. Only the first call
    /// does anything; an observable that publishes from the start ignores it.
    /// </summary>
    public void StartPublishing()
    {
        lock (_syncRoot)
        {
            if (_isPublishing)
            {
                return;
            }

            _isPublishing = true;
            Publish(ReadState());
        }
    }

    public override IDisposable Subscribe(Action<T> onState)
    {
        lock (_syncRoot)
        {
            _listeners.Add(onState);
            if (_syncFunction != null && _syncCancellation == null)
            {
                var cancellation = new CancellationTokenSource();
                _syncCancellation = cancellation;
                _ = Task.Run(() => _syncFunction(cancellation.Token));
            }

            if (_isPublishing)
            {
                onState(ReadState());
            }
        }

        return new Subscription(() =>
        {
            lock (_syncRoot)
            {
                if (_listeners.Remove(onState) && _listeners.Count == 0 && _syncCancellation != null)
                {
                    _syncCancellation.Cancel();
                    _syncCancellation = null;
                }
            }
        });
    }

    /// <summary>Stores <paramref name="state"/>, which nobody else holds. Called under <see cref="SyncRoot"/>.</summary>
    private protected virtual void WriteState(T state)
    {
        _state = state;
        if (_isPublishing)
        {
            Publish(state);
        }
    }

    private protected override bool IsDeliveryPending => _isDeliveryPending || _isDelivering;

    /// <summary>Tells the subscribers now, or later for a write-back observable. Called under <see cref="SyncRoot"/>.</summary>
    private void Publish(T state)
    {
        if (!_writeBack)
        {
            Notify(state);
            return;
        }

        if (_isDeliveryPending)
        {
            return;
        }

        _isDeliveryPending = true;
        // Runs once the committer has released the lock; by then it reads the latest state.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_syncRoot)
            {
                _isDelivering = true;
                _isDeliveryPending = false;
                try
                {
                    Notify(ReadState());
                }
                finally
                {
                    _isDelivering = false;
                }
            }
        });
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
