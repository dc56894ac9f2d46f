namespace Google.Hpe.Scoping;

/// <summary>
/// What a scope built by <c>WhenActive(...)</c> waits for and does before it becomes active: the host and the
/// scopes it depends on, then the steps that gather the values handed to its callbacks (the values of the scoped
/// dependencies, objects it hosts) and the <c>After</c> steps, in order.
/// </summary>
internal sealed class ScopePlan
{
    private readonly ScopeHostBase _host;
    private readonly IReadOnlyList<IScope> _dependencies;
    private readonly IReadOnlyList<Func<List<object?>, Scope, Task>> _steps;

    public ScopePlan(ScopeHostBase host)
        : this(host, Array.Empty<IScope>(), Array.Empty<Func<List<object?>, Scope, Task>>())
    {
    }

    private ScopePlan(
        ScopeHostBase host, IReadOnlyList<IScope> dependencies, IReadOnlyList<Func<List<object?>, Scope, Task>> steps)
    {
        _host = host;
        _dependencies = dependencies;
        _steps = steps;
    }

    /// <summary>Name given to the scopes built from this plan.</summary>
    public string ScopeName => $"{_host.HostScopeCore.Name}.WhenActive";

    /// <summary>The plan plus a dependency on <paramref name="scope"/>, which carries no value.</summary>
    public ScopePlan WithDependency(IScope scope) => new(_host, _dependencies.Append(scope).ToList(), _steps);

    /// <summary>The plan plus a dependency on <paramref name="scoped"/>, whose value is handed on.</summary>
    public ScopePlan WithScopedValue<T>(Scoped<T> scoped)
    {
        return new ScopePlan(
            _host,
            _dependencies.Append(scoped).ToList(),
            _steps.Append((values, _) =>
            {
                values.Add(scoped.GetValue());
                return Task.CompletedTask;
            }).ToList());
    }

    /// <summary>
    /// The plan plus a step that creates an object with <paramref name="factory"/>, hosts it in the built scope
    /// (if it is <see cref="IScopeHosted"/>) and hands it on.
    /// </summary>
    public ScopePlan WithHosted<T>(Func<T> factory) => WithHosted(_ => factory(), keepValues: true);

    /// <summary>
    /// Like <see cref="WithHosted{T}(Func{T})"/>, with <paramref name="factory"/> made from the values gathered so
    /// far; the hosted object is handed on in their place.
    /// </summary>
    public ScopePlan WithHostedFromValues<T>(Func<object?[], T> factory) => WithHosted(factory, keepValues: false);

    private ScopePlan WithHosted<T>(Func<object?[], T> factory, bool keepValues)
    {
        return new ScopePlan(
            _host,
            _dependencies,
            _steps.Append((values, scope) =>
            {
                var hosted = factory(values.ToArray());
                if (!keepValues)
                {
                    values.Clear();
                }

                if (hosted is IScopeHosted scopeHosted)
                {
                    scope.Host(scopeHosted);
                }
                else if (hosted is Scope hostedScope)
                {
                    scope.Adopt(hostedScope);
                }

                values.Add(hosted);
                return Task.CompletedTask;
            }).ToList());
    }

    /// <summary>The plan plus a step that waits for <paramref name="step"/>.</summary>
    public ScopePlan WithStep(Func<object?[], CancellationToken, Task> step)
    {
        return new ScopePlan(
            _host,
            _dependencies,
            _steps.Append((values, scope) => step(values.ToArray(), scope.InvalidationToken)).ToList());
    }

    /// <summary>Makes <paramref name="scope"/> depend on the host and the dependencies, and starts it.</summary>
    public void Attach(Scope scope)
    {
        scope.AddDependency(_host.HostScopeCore);
        foreach (var dependency in _dependencies)
        {
            scope.AddDependency(dependency);
        }

        scope.Start();
    }

    /// <summary>Runs the steps for <paramref name="scope"/>, which is activating; returns the values gathered.</summary>
    public async Task<object?[]> RunAsync(Scope scope)
    {
        var values = new List<object?>();
        foreach (var step in _steps)
        {
            await step(values, scope);
        }

        return values.ToArray();
    }
}
