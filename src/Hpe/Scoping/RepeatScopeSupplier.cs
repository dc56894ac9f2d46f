namespace Google.Hpe.Scoping;

/// <summary>
/// Supplies scoped values one after another within a host's scope: <see cref="GetCurrentScope"/> hands out the
/// current one - pending while it is built - and a new one replaces it after it is invalidated, until the host is
/// invalidated. Made by <see cref="ScopeHostBase.Repeatedly{T}"/>.
/// </summary>
/// <typeparam name="TScoped">Type of the scopes supplied.</typeparam>
public sealed class RepeatScopeSupplier<TScoped>
    where TScoped : class, IScope
{
    private readonly object _sync = new();
    private readonly Scope _hostScope;
    private readonly Func<IScope, TScoped> _createNext;
    private readonly bool _greedy;
    private TScoped? _current;
    private TaskCompletionSource _currentReplaced = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal RepeatScopeSupplier(Scope hostScope, Func<IScope, TScoped> createNext, bool greedy)
    {
        _hostScope = hostScope;
        _createNext = createNext;
        _greedy = greedy;
        if (greedy)
        {
            lock (_sync)
            {
                ReplaceCurrentLocked();
            }
        }
    }

    /// <summary>
    /// The current scope: active, pending while it is built, or invalidated once the host is.
    /// </summary>
    public TScoped GetCurrentScope()
    {
        lock (_sync)
        {
            if (_current == null || (_current.IsInvalidated && !_hostScope.IsInvalidated))
            {
                ReplaceCurrentLocked();
            }

            return _current!;
        }
    }

    /// <summary>
    /// Invalidates the current scope with <paramref name="reason"/>; the next one replaces it as the supplier
    /// was configured to.
    /// </summary>
    public void InvalidateCurrentScope(IScopeInvalidationReason? reason = null)
    {
        TScoped? current;
        lock (_sync)
        {
            current = _current;
        }

        if (reason == null)
        {
            current?.Invalidate();
        }
        else
        {
            current?.Invalidate(reason);
        }
    }

    /// <summary>
    /// Completes once the current scope is active. Throws <see cref="ScopeInvalidatedException"/> if the host is
    /// invalidated first.
    /// </summary>
    public async Task WaitUntilAvailableAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            TScoped current;
            Task replaced;
            lock (_sync)
            {
                current = GetCurrentScope();
                replaced = _currentReplaced.Task;
            }

            if (current.IsActive)
            {
                return;
            }

            if (_hostScope.IsInvalidated)
            {
                throw new ScopeInvalidatedException(_hostScope);
            }

            await Task.WhenAny(current.WaitForActivationAsync(), replaced).WaitAsync(cancellationToken);
        }
    }

    private void ReplaceCurrentLocked()
    {
        IScope previous = _current ?? (IScope)Scope.Invalidated;
        var next = _createNext(previous);
        _current = next;

        var replaced = _currentReplaced;
        _currentReplaced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        replaced.TrySetResult();

        if (_greedy)
        {
            next.InvalidationToken.Register(() => OnInvalidated(next));
        }
    }

    private void OnInvalidated(TScoped scope)
    {
        lock (_sync)
        {
            if (_current == scope && !_hostScope.IsInvalidated)
            {
                ReplaceCurrentLocked();
            }
        }
    }
}
