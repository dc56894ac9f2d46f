using System.Diagnostics;

namespace Google.Hpe.Scoping;

/// <summary>
/// A span of the program's life (see <see cref="IScope"/>), and the host of what lives within it.
/// <para>
/// A scope depends on other scopes: the host that adopted it, the guardians it added while activating, the scopes
/// a scoped operation waits for. It starts activating once all of them are active - running
/// <see cref="OnActivatingAsync"/> - then becomes active and runs <see cref="OnActive"/> and
/// <see cref="OnActiveAsync"/>. When any of them is invalidated, or it is invalidated itself, it is invalidated
/// for good: its <see cref="InvalidationToken"/> is cancelled, the scopes depending on it are invalidated, and
/// <see cref="OnInvalidated"/> and <see cref="OnInvalidatedAsync"/> run.
/// </para>
/// </summary>
public class Scope : ScopeHostBase, IScope, IScopeGenerator
{
    private readonly object _sync = new();
    private readonly List<Scope> _dependencies = new();
    private readonly List<Scope> _dependents = new();
    private readonly CancellationTokenSource _invalidationSource = new();
    private readonly TaskCompletionSource _activated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _invalidationCompleted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private LifeStage _lifeStage = LifeStage.Pending;
    private bool _started;
    private bool _wasActive;
    private IScopeInvalidationReason? _invalidationReason;
    private Scope? _invalidationCause;
    private GeneratedScope? _generatedScope;

    /// <summary>Creates a pending scope; it starts when a host adopts it.</summary>
    /// <param name="name">Name for logs; the type name when null.</param>
    protected Scope(string? name = null)
    {
        Name = name ?? GetType().Name;
    }

    /// <summary>An invalidated scope, standing for "no scope".</summary>
    public static BuiltScope Invalidated => BuiltScope.CreateInvalidated();

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public LifeStage LifeStage
    {
        get
        {
            lock (_sync)
            {
                return _lifeStage;
            }
        }
    }

    /// <inheritdoc />
    public bool IsPending => LifeStage is LifeStage.Pending or LifeStage.Activating;

    /// <inheritdoc />
    public bool IsActive => LifeStage == LifeStage.Active;

    /// <inheritdoc />
    public bool IsValid => LifeStage != LifeStage.Invalidated;

    /// <inheritdoc />
    public bool IsInvalidated => LifeStage == LifeStage.Invalidated;

    /// <inheritdoc />
    public CancellationToken InvalidationToken => _invalidationSource.Token;

    /// <summary>Whether the scope has been active at some point.</summary>
    internal bool WasActive
    {
        get
        {
            lock (_sync)
            {
                return _wasActive;
            }
        }
    }

    internal override Scope HostScopeCore => this;

    /// <inheritdoc />
    public Task WaitForActivationAsync()
    {
        return IsInvalidated ? Task.FromException(new ScopeInvalidatedException(this)) : _activated.Task;
    }

    /// <inheritdoc />
    public Task WaitForInvalidationAsync() => _invalidationCompleted.Task;

    /// <inheritdoc />
    public IScopeInvalidationReason? FindInvalidationReason()
    {
        IScopeInvalidationReason? reason;
        Scope? cause;
        lock (_sync)
        {
            reason = _invalidationReason;
            cause = _invalidationCause;
        }

        return reason ?? cause?.FindInvalidationReason();
    }

    /// <inheritdoc />
    public void Invalidate() => InvalidateCore(null, null);

    /// <inheritdoc />
    public void Invalidate(IScopeInvalidationReason reason) => InvalidateCore(reason, null);

    /// <inheritdoc />
    public void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new() =>
        InvalidateCore(SingletonReason<TReason>.Instance, null);

    /// <inheritdoc />
    async Task IScopeGenerator.GenerateAndDeactivateAsync(Func<GeneratedScope, Task> action)
    {
        GeneratedScope? previous;
        lock (_sync)
        {
            previous = _generatedScope;
        }

        if (previous != null)
        {
            previous.Invalidate();
            await previous.WaitForInvalidationAsync().ConfigureAwait(false);
        }

        var generated = new GeneratedScope($"{Name}.Generated");
        lock (_sync)
        {
            _generatedScope = generated;
        }

        generated.AddDependency(this);
        generated.Start();
        _ = RunGeneratedAsync(generated, action);
    }

    private static async Task RunGeneratedAsync(GeneratedScope generated, Func<GeneratedScope, Task> action)
    {
        try
        {
            await action(generated).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            generated.InvalidateForFailure(e);
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"{Name} ({LifeStage})";

    /// <summary>
    /// Runs once the scopes this one depends on are active; the scope becomes active when it completes and is
    /// invalidated if it throws. It may add guardians with <see cref="AddGuardiansAsync{T1}"/>.
    /// </summary>
    protected virtual Task OnActivatingAsync() => Task.CompletedTask;

    /// <summary>Runs when the scope has become active.</summary>
    protected virtual void OnActive()
    {
    }

    /// <summary>Runs after <see cref="OnActive"/>; the scope is invalidated if it throws.</summary>
    protected virtual Task OnActiveAsync() => Task.CompletedTask;

    /// <summary>Runs when the scope is invalidated after it had started activating.</summary>
    protected virtual void OnInvalidated()
    {
    }

    /// <summary>Runs after <see cref="OnInvalidated"/>; the scope's invalidation completes after it.</summary>
    /// <param name="dependentInvalidationTask">
    /// Completes when the scopes invalidated together with this one have completed their invalidation.
    /// </param>
    protected virtual Task OnInvalidatedAsync(Task dependentInvalidationTask) => Task.CompletedTask;

    /// <summary>
    /// Runs, whatever stage the scope was in, as soon as it is invalidated: before the scopes depending on it are
    /// invalidated and before its invalidation hooks.
    /// </summary>
    private protected virtual void OnInvalidationStarted()
    {
    }

    /// <summary>
    /// Runs, whatever stage the scope was in, once its invalidation hooks and those of the scopes invalidated with
    /// it have finished, just before <see cref="WaitForInvalidationAsync"/> completes.
    /// </summary>
    private protected virtual void OnInvalidationCompleting()
    {
    }

    /// <summary>
    /// Waits until <paramref name="guardian"/> is active and returns its value; from then on this scope is
    /// invalidated when the guardian is.
    /// </summary>
    protected async Task<T1> AddGuardiansAsync<T1>(Scoped<T1> guardian)
    {
        await GuardAsync(guardian);
        return guardian.GetValue();
    }

    /// <summary>
    /// Like <see cref="AddGuardiansAsync{T1}"/>, for two guardians, and <paramref name="otherGuardians"/> that carry
    /// no value.
    /// </summary>
    protected async Task<(T1, T2)> AddGuardiansAsync<T1, T2>(
        Scoped<T1> guardian1, Scoped<T2> guardian2, params IScope[] otherGuardians)
    {
        await GuardAsync(new IScope[] { guardian1, guardian2 }.Concat(otherGuardians).ToArray());
        return (guardian1.GetValue(), guardian2.GetValue());
    }

    /// <summary>
    /// Like <see cref="AddGuardiansAsync{T1}"/>, for three guardians, and <paramref name="otherGuardians"/> that
    /// carry no value.
    /// </summary>
    protected async Task<(T1, T2, T3)> AddGuardiansAsync<T1, T2, T3>(
        Scoped<T1> guardian1, Scoped<T2> guardian2, Scoped<T3> guardian3, params IScope[] otherGuardians)
    {
        await GuardAsync(new IScope[] { guardian1, guardian2, guardian3 }.Concat(otherGuardians).ToArray());
        return (guardian1.GetValue(), guardian2.GetValue(), guardian3.GetValue());
    }

    /// <summary>Like <see cref="AddGuardiansAsync{T1}"/>, for guardians that carry no value.</summary>
    protected Task AddGuardiansAsync(params IScope[] guardians) => GuardAsync(guardians);

    private async Task GuardAsync(params IScope[] guardians)
    {
        foreach (var guardian in guardians)
        {
            AddDependency(guardian);
        }

        foreach (var guardian in guardians)
        {
            await WaitForActivationOfAsync(guardian);
        }
    }

    /// <summary>
    /// Waits until <paramref name="other"/> is active; throws <see cref="ScopeInvalidatedException"/> if it or
    /// this scope is invalidated first.
    /// </summary>
    internal async Task WaitForActivationOfAsync(IScope other)
    {
        try
        {
            await other.WaitForActivationAsync().WaitAsync(InvalidationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (InvalidationToken.IsCancellationRequested)
        {
            throw new ScopeInvalidatedException(this);
        }
    }

    /// <summary>Makes this scope depend on <paramref name="dependency"/>.</summary>
    internal void AddDependency(IScope dependency)
    {
        var dependencyScope = AsScope(dependency);
        lock (_sync)
        {
            if (_lifeStage == LifeStage.Invalidated)
            {
                return;
            }

            _dependencies.Add(dependencyScope);
        }

        dependencyScope.AddDependent(this);
    }

    /// <summary>Starts the scope: it activates as soon as all its dependencies are active.</summary>
    internal void Start()
    {
        lock (_sync)
        {
            _started = true;
        }

        TryBeginActivation();
    }

    /// <summary>Starts the scope later, on the thread pool, so that its owner can finish constructing.</summary>
    internal void StartLater()
    {
        ThreadPool.QueueUserWorkItem(static scope => scope.Start(), this, preferLocal: false);
    }

    /// <summary>Invalidates the scope because its activation or its operation threw.</summary>
    internal void InvalidateForFailure(Exception exception)
    {
        IScopeInvalidationReason reason = exception switch
        {
            ScopeOperationAbortedException aborted =>
                aborted.InvalidationReason ?? ScopeOperationAbortedReason.Instance,
            ScopeInvalidatedException invalidated when invalidated.FindInvalidationReason() is { } found => found,
            OperationCanceledException when IsInvalidated => ScopeOperationAbortedReason.Instance,
            _ => new ScopeFailedReason(exception),
        };

        if (reason is ScopeFailedReason)
        {
            Trace.TraceWarning($"Scope {Name} failed: {exception}");
        }

        InvalidateCore(reason, null);
    }

    /// <summary>Casts an <see cref="IScope"/> to the <see cref="Scope"/> that implements it.</summary>
    internal static Scope AsScope(IScope scope)
    {
        return scope as Scope
            ?? throw new ArgumentException($"{scope.GetType()} is not a Scope", nameof(scope));
    }

    private void AddDependent(Scope dependent)
    {
        bool invalidated;
        lock (_sync)
        {
            invalidated = _lifeStage == LifeStage.Invalidated;
            if (!invalidated)
            {
                _dependents.Add(dependent);
            }
        }

        if (invalidated)
        {
            dependent.InvalidateCore(null, this);
        }
        else
        {
            dependent.TryBeginActivation();
        }
    }

    private void OnDependencyActivated()
    {
        if (IsPending)
        {
            ThreadPool.QueueUserWorkItem(static scope => scope.TryBeginActivation(), this, preferLocal: false);
        }
    }

    private void TryBeginActivation()
    {
        lock (_sync)
        {
            if (_lifeStage != LifeStage.Pending || !_started || !_dependencies.TrueForAll(d => d.IsActive))
            {
                return;
            }

            _lifeStage = LifeStage.Activating;
        }

        _ = RunActivationAsync();
    }

    private async Task RunActivationAsync()
    {
        try
        {
            await OnActivatingAsync();
        }
        catch (Exception e)
        {
            InvalidateForFailure(e);
            return;
        }

        List<Scope> dependents;
        lock (_sync)
        {
            // Guardians added while activating may have been invalidated since; any other dependency that is not
            // active any more would have invalidated this scope.
            if (_lifeStage != LifeStage.Activating)
            {
                return;
            }

            _lifeStage = LifeStage.Active;
            _wasActive = true;
            dependents = _dependents.ToList();
        }

        _activated.TrySetResult();
        foreach (var dependent in dependents)
        {
            dependent.OnDependencyActivated();
        }

        try
        {
            OnActive();
            await OnActiveAsync();
        }
        catch (Exception e)
        {
            InvalidateForFailure(e);
        }
    }

    private bool InvalidateCore(IScopeInvalidationReason? reason, Scope? cause)
    {
        LifeStage previousStage;
        List<Scope> dependents;
        lock (_sync)
        {
            if (_lifeStage == LifeStage.Invalidated)
            {
                return false;
            }

            previousStage = _lifeStage;
            _lifeStage = LifeStage.Invalidated;
            _invalidationReason = reason;
            _invalidationCause = cause;
            dependents = _dependents.ToList();
            _dependents.Clear();
        }

        try
        {
            _invalidationSource.Cancel();
        }
        catch (AggregateException e)
        {
            Trace.TraceWarning($"Invalidation callbacks of scope {Name} threw: {e}");
        }

        if (_activated.TrySetException(new ScopeInvalidatedException(this)))
        {
            // Observed here so that a scope nobody waited for doesn't report an unobserved exception.
            _ = _activated.Task.Exception;
        }

        OnInvalidationStarted();

        var invalidatedDependents = new List<Task>();
        foreach (var dependent in dependents)
        {
            if (dependent.InvalidateCore(null, this))
            {
                invalidatedDependents.Add(dependent.WaitForInvalidationAsync());
            }
        }

        _ = CompleteInvalidationAsync(previousStage, Task.WhenAll(invalidatedDependents));
        return true;
    }

    private async Task CompleteInvalidationAsync(LifeStage previousStage, Task dependentInvalidationTask)
    {
        if (previousStage != LifeStage.Pending)
        {
            try
            {
                OnInvalidated();
                await OnInvalidatedAsync(dependentInvalidationTask);
            }
            catch (Exception e)
            {
                Trace.TraceWarning($"Invalidation of scope {Name} threw: {e}");
            }
        }

        try
        {
            await dependentInvalidationTask.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"Invalidation of scopes depending on {Name} threw: {e}");
        }

        try
        {
            OnInvalidationCompleting();
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"Invalidation of scope {Name} threw: {e}");
        }

        _invalidationCompleted.TrySetResult();
    }
}
