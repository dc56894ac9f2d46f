namespace Google.Hpe.Scoping;

/// <summary>
/// A <see cref="Scoped{T}"/> built by a host's <c>WhenActive(...)</c>: active while the host and the scopes it
/// was built on are, once its value has been provided.
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
public sealed class BuiltScopedEntity<T> : Scoped<T>
{
    private readonly ScopePlan? _plan;
    private readonly Func<object?[], CancellationToken, Task<T>>? _provide;
    private readonly Func<object?[], CancellationToken, Task<Scoped<T>>>? _provideFrom;
    private bool _followProvidedScope;
    private int _disposeOnInvalidated;

    private BuiltScopedEntity(
        string name,
        ScopePlan? plan,
        Func<object?[], CancellationToken, Task<T>>? provide,
        Func<object?[], CancellationToken, Task<Scoped<T>>>? provideFrom)
        : base(name)
    {
        _plan = plan;
        _provide = provide;
        _provideFrom = provideFrom;
    }

    /// <summary>
    /// Disposes the value (if it is <see cref="IDisposable"/>) once the entity is invalidated and what depended
    /// on it has completed its invalidation.
    /// </summary>
    /// <returns>This entity.</returns>
    public BuiltScopedEntity<T> DisposeOnInvalidated()
    {
        if (Interlocked.Exchange(ref _disposeOnInvalidated, 1) == 0 && WaitForInvalidationAsync().IsCompleted)
        {
            DisposeValue();
        }

        return this;
    }

    /// <summary>An entity whose value is <paramref name="value"/>, provided as soon as the plan has run.</summary>
    internal static BuiltScopedEntity<T> CreateWithValue(ScopePlan plan, T value, string? name = null)
    {
        var entity = new BuiltScopedEntity<T>(name ?? plan.ScopeName, plan, null, null);
        entity.SetValue(value);
        plan.Attach(entity);
        return entity;
    }

    /// <summary>An entity whose value <paramref name="provide"/> computes once the plan has run.</summary>
    internal static BuiltScopedEntity<T> CreateProvided(
        ScopePlan plan, Func<object?[], CancellationToken, Task<T>> provide)
    {
        var entity = new BuiltScopedEntity<T>(plan.ScopeName, plan, provide, null);
        plan.Attach(entity);
        return entity;
    }

    /// <summary>
    /// An entity that, once the plan has run, takes its value and its life from the scoped value
    /// <paramref name="provideFrom"/> returns: active when that one is, invalidated when it is.
    /// </summary>
    internal static BuiltScopedEntity<T> CreateProvidedFrom(
        ScopePlan plan, Func<object?[], CancellationToken, Task<Scoped<T>>> provideFrom)
    {
        var entity = new BuiltScopedEntity<T>(plan.ScopeName, plan, null, provideFrom);
        plan.Attach(entity);
        return entity;
    }

    /// <summary>
    /// An entity whose value <paramref name="provide"/> returns once the plan has run; when that value is a scope
    /// itself, the entity is active once it is, and invalidated with it.
    /// </summary>
    internal static BuiltScopedEntity<T> CreateFollowing(ScopePlan plan, Func<T> provide)
    {
        var entity = new BuiltScopedEntity<T>(plan.ScopeName, plan, (_, _) => Task.FromResult(provide()), null)
        {
            _followProvidedScope = true,
        };
        plan.Attach(entity);
        return entity;
    }

    internal static BuiltScopedEntity<T> CreateInvalidated()
    {
        var entity = new BuiltScopedEntity<T>($"Invalidated<{typeof(T).Name}>", null, null, null);
        entity.Invalidate();
        return entity;
    }

    /// <inheritdoc />
    protected override async Task OnActivatingAsync()
    {
        var values = _plan == null ? Array.Empty<object?>() : await _plan.RunAsync(this);
        if (_provide != null)
        {
            var value = await _provide(values, InvalidationToken);
            if (_followProvidedScope && value is IScope scope)
            {
                AddDependency(scope);
                await WaitForActivationOfAsync(scope);
            }

            SetValue(value);
        }
        else if (_provideFrom != null)
        {
            var source = await _provideFrom(values, InvalidationToken);
            AddDependency(source);
            await WaitForActivationOfAsync(source);
            SetValue(source.GetValue());
        }
    }

    private protected override void OnInvalidationCompleting()
    {
        if (Volatile.Read(ref _disposeOnInvalidated) == 1)
        {
            DisposeValue();
        }
    }

    private void DisposeValue()
    {
        if (TryGetValue(out var value) && value is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
