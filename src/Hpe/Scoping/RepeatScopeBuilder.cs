namespace Google.Hpe.Scoping;

/// <summary>
/// Configures a <see cref="RepeatScopeSupplier{TScoped}"/> started by <see cref="ScopeHostBase.Repeatedly{T}"/>:
/// what each new scope waits for before it is built, and whether it is built as soon as the previous one is
/// invalidated (<see cref="Greedily"/>) or when next asked for (<see cref="Lazily"/>).
/// </summary>
/// <typeparam name="T">Type of the scoped values supplied.</typeparam>
public sealed class RepeatScopeBuilder<T>
{
    private readonly ScopeHostBase _host;
    private readonly Func<IScope, BuiltScopedEntity<T>> _build;
    private readonly List<Func<IScope, CancellationToken, Task>> _gates = new();

    internal RepeatScopeBuilder(ScopeHostBase host, Func<IScope, BuiltScopedEntity<T>> build)
    {
        _host = host;
        _build = build;
    }

    /// <summary>Each new scope is built only once <paramref name="gate"/> completes.</summary>
    public RepeatScopeBuilder<T> EachAvailableAfter(Func<CancellationToken, Task> gate)
    {
        return EachAvailableAfter((_, cancellationToken) => gate(cancellationToken));
    }

    /// <summary>
    /// Each new scope is built only once <paramref name="gate"/>, given the previous scope, completes.
    /// </summary>
    public RepeatScopeBuilder<T> EachAvailableAfter(Func<IScope, CancellationToken, Task> gate)
    {
        _gates.Add(gate);
        return this;
    }

    /// <summary>
    /// A supplier that starts the first scope at once and each next one as soon as the previous one is
    /// invalidated.
    /// </summary>
    public RepeatScopeSupplier<Scoped<T>> Greedily() => new(_host.HostScopeCore, CreateNext, greedy: true);

    /// <summary>A supplier that starts a new scope only when asked for one after the previous one is invalidated.</summary>
    public RepeatScopeSupplier<Scoped<T>> Lazily() => new(_host.HostScopeCore, CreateNext, greedy: false);

    private Scoped<T> CreateNext(IScope previous)
    {
        var handedOut = new TaskCompletionSource<Scoped<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task gatesPassed = Task.CompletedTask;
        var next = _host.WhenActive().AsyncProvideFrom<T>(async cancellationToken =>
        {
            // Waiting for the scope handed out means no caller code runs before the supplier has it.
            var scope = await handedOut.Task;
            await gatesPassed.WaitAsync(cancellationToken);

            var built = _build(previous);

            // The built scope belongs to the supplier: it ends when the scope handed out does, whoever
            // invalidated that one.
            scope.InvalidationToken.Register(() =>
            {
                if (scope.FindInvalidationReason() is { } reason)
                {
                    built.Invalidate(reason);
                }
                else
                {
                    built.Invalidate();
                }
            });
            return built;
        });
        // The gates start as the scope is created (the first one runs before this returns), each after the one
        // before it; the provider awaits them.
        gatesPassed = RunGatesAsync(previous, next.InvalidationToken);
        handedOut.SetResult(next);
        return next;
    }

    private async Task RunGatesAsync(IScope previous, CancellationToken cancellationToken)
    {
        foreach (var gate in _gates)
        {
            await gate(previous, cancellationToken);
        }
    }
}
