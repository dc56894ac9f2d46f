namespace Google.Play.Games.Observables;

/// <summary>
/// A state computed from the states of other observables. It has a state only while every source
/// has one. Each subscriber keeps the last state each source told it about, so a change of one
/// source never takes the lock of another.
/// </summary>
internal sealed class DerivedObservable<T> : AsyncObservable<T>
{
    private readonly Source[] _sources;
    private readonly Func<object?[], T> _compute;
    private readonly bool _skipUnchanged;
    private readonly object _syncRoot = new();
    private T _lastRead = default!;

    /// <summary>The observable whose compute runs on this thread, and the state it answers for itself.</summary>
    [ThreadStatic]
    private static (DerivedObservable<T> Owner, T Last)? t_computing;

    /// <param name="skipUnchanged">
    /// Whether a subscriber is spared a state equal to the last one it was told, as when a source
    /// changes in a part the computation doesn't read.
    /// </param>
    public DerivedObservable(Source[] sources, Func<object?[], T> compute, bool skipUnchanged = false)
    {
        _sources = sources;
        _compute = compute;
        _skipUnchanged = skipUnchanged;
    }

    public override object SyncRoot => _syncRoot;

    /// <summary>
    /// A compute that reads this observable's own state (its previous value, as the runtime module's activity states
    /// do) gets the last state its caller computed, from a subscriber the last state it was told, without touching
    /// the sources or any lock.
    /// </summary>
    public override T GetCurrentState() =>
        t_computing is { } computing && computing.Owner == this ? ObservableUtil.CopyOf(computing.Last) : ObservableUtil.CopyOf(ReadState());

    /// <summary>Reads each source under its own lock only, never under this observable's.</summary>
    protected override T ReadState()
    {
        var states = new object?[_sources.Length];
        for (var i = 0; i < _sources.Length; i++)
        {
            if (!_sources[i].TryRead(out states[i]))
            {
                return default!;
            }
        }

        T last;
        lock (_syncRoot)
        {
            last = _lastRead;
        }

        var result = Compute(states, last);
        lock (_syncRoot)
        {
            _lastRead = result;
        }

        return result;
    }

    private T Compute(object?[] states, T last)
    {
        var outer = t_computing;
        t_computing = (this, last);
        try
        {
            return _compute(states);
        }
        finally
        {
            t_computing = outer;
        }
    }

    public override IDisposable Subscribe(Action<T> onState)
    {
        var states = new object?[_sources.Length];
        var reported = new bool[_sources.Length];
        var subscriber = new object();
        var told = false;
        T lastTold = default!;
        var subscriptions = new List<IDisposable>();
        for (var i = 0; i < _sources.Length; i++)
        {
            var index = i;
            subscriptions.Add(_sources[i].Subscribe(state =>
            {
                lock (subscriber)
                {
                    states[index] = state;
                    reported[index] = true;
                    if (reported.All(r => r))
                    {
                        var result = states.Any(ObservableUtil.IsDefault) ? default! : Compute(states, lastTold);
                        if (_skipUnchanged && told && EqualityComparer<T>.Default.Equals(lastTold, result))
                        {
                            return;
                        }

                        told = true;
                        lastTold = result;
                        onState(result);
                    }
                }
            }));
        }

        return new Subscription(() => subscriptions.ForEach(subscription => subscription.Dispose()));
    }

    /// <summary>One source, with its state type erased.</summary>
    internal sealed class Source
    {
        private readonly Func<Action<object?>, IDisposable> _subscribe;
        private readonly Func<object?> _read;

        private Source(Func<Action<object?>, IDisposable> subscribe, Func<object?> read)
        {
            _subscribe = subscribe;
            _read = read;
        }

        public static Source Of<TSource>(IAsyncObservable<TSource> observable) =>
            new(onState => observable.Subscribe(state => onState(state)), () => observable.GetCurrentState());

        public IDisposable Subscribe(Action<object?> onState) => _subscribe(onState);

        public bool TryRead(out object? state)
        {
            state = _read();
            return !ObservableUtil.IsDefault(state);
        }
    }
}
