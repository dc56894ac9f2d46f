namespace Google.Play.Games.Observables;

/// <summary>
/// What every observable here shares: reading the state, waiting for one, the change streams and
/// the test hooks, all built on <see cref="ReadState"/> and <see cref="Subscribe"/>.
/// </summary>
public abstract class AsyncObservable<T> : IStateObservable<T>, IAsyncObservableTestInterface<T>
{
    private readonly List<SubscriberProgress> _subscribers = new();

    public abstract object SyncRoot { get; }

    /// <summary>The test hooks of this observable.</summary>
    public IAsyncObservableTestInterface<T> ForTests => this;

    /// <summary>The state as stored, not copied. Called under <see cref="SyncRoot"/>.</summary>
    protected abstract T ReadState();

    public abstract IDisposable Subscribe(Action<T> onState);

    public virtual T GetCurrentState()
    {
        lock (SyncRoot)
        {
            return ObservableUtil.CopyOf(ReadState());
        }
    }

    public bool TryGetCurrentState(out T state)
    {
        state = GetCurrentState();
        return !ObservableUtil.IsDefault(state);
    }

    public async Task<T> GetCurrentStateAsync(CancellationToken cancellationToken = default)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (cancellationToken.Register(() => result.TrySetCanceled(cancellationToken)))
        using (Subscribe(state =>
               {
                   if (!ObservableUtil.IsDefault(state))
                   {
                       result.TrySetResult(ObservableUtil.CopyOf(state));
                   }
               }))
        {
            return await result.Task.ConfigureAwait(false);
        }
    }

    public AsyncStateChangeEnumerable<T> AllChangesAsync(CancellationToken cancellationToken = default) =>
        AsyncStateChangeEnumerable<T>.Create(this, state => state, null, false, null, cancellationToken);

    public AsyncStateChangeEnumerable<T> LatestChangesAsync(CancellationToken cancellationToken = default) =>
        AsyncStateChangeEnumerable<T>.Create(this, state => state, null, true, null, cancellationToken);

    /// <summary>This observable as a read-only view.</summary>
    public IStateObservable<T> AsStateObservable => this;

    async Task<bool> IAsyncObservableTestInterface<T>.WaitUntilIdleAsync()
    {
        var waited = false;
        while (!IsIdle())
        {
            waited = true;
            await Task.Delay(5).ConfigureAwait(false);
        }

        return waited;
    }

    internal void AddSubscriber(SubscriberProgress progress)
    {
        lock (_subscribers)
        {
            _subscribers.Add(progress);
        }
    }

    internal void RemoveSubscriber(SubscriberProgress progress)
    {
        lock (_subscribers)
        {
            _subscribers.Remove(progress);
        }
    }

    /// <summary>True while a committed state still waits to be told to the subscribers.</summary>
    private protected virtual bool IsDeliveryPending => false;

    private bool IsIdle()
    {
        if (IsDeliveryPending)
        {
            return false;
        }

        lock (_subscribers)
        {
            return _subscribers.All(subscriber => subscriber.IsIdle);
        }
    }

    public override string ToString() => $"{GetType().Name}({GetCurrentState()})";
}
