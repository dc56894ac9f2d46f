namespace Google.Hpe.Scoping;

/// <summary>
/// Builds scoped work on a host once 1 scoped value (and the host) are active; see
/// <see cref="ScopeHostBase.WhenActive()"/>. Callbacks are given the first values, in order, and a token cancelled
/// when the scope of the work is invalidated.
/// </summary>
/// <typeparam name="T1">Type of value 1.</typeparam>
public sealed class ScopeBuilder<T1>
{
    internal ScopePlan Plan { get; }

    internal ScopeBuilder(ScopePlan plan)
    {
        Plan = plan;
    }

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1> After(Func<CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step(ct)));

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1> After(Func<T1, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((T1)v[0]!, ct)));

    /// <summary>Like <c>After</c>, with the first values seen as the given types.</summary>
    public ScopeBuilder<T1> After<TA1>(Func<TA1, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((TA1)v[0]!, ct)));

    /// <summary>
    /// Creates an object with <paramref name="factory"/> when the scope of the work activates, hosts it there and
    /// hands it on as the next value.
    /// </summary>
    public ScopeBuilder<T1, THosted> Hosting<THosted>(Func<THosted> factory) =>
        new(Plan.WithHosted(factory));

    /// <summary>
    /// Creates an object from the value with <paramref name="factory"/> when the scope of the work activates, hosts
    /// it there and hands it on in place of the value.
    /// </summary>
    public ScopeBuilder<THosted> Hosting<THosted>(Func<T1, THosted> factory) =>
        new(Plan.WithHostedFromValues(v => factory((T1)v[0]!)));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call(ct));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<T1, CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call((T1)v[0]!, ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(Func<CancellationToken, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call(ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<T1, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call((T1)v[0]!, ct));

    /// <summary>
    /// Runs <paramref name="call"/> in a scope of its own once active - at once, on this thread, if everything is
    /// active already; awaiting the scope awaits the call.
    /// </summary>
    public BuiltScope BlockingCall(Action call) =>
        BuiltScope.Create(Plan, (v, _) =>
        {
            call();
            return Task.CompletedTask;
        });

    /// <summary>
    /// Runs <paramref name="call"/> in a scope of its own once active - at once, on this thread, if everything is
    /// active already; awaiting the scope awaits the call.
    /// </summary>
    public BuiltScope BlockingCall(Action<T1> call) =>
        BuiltScope.Create(Plan, (v, _) =>
        {
            call((T1)v[0]!);
            return Task.CompletedTask;
        });

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call()));

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<T1, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call((T1)v[0]!)));

    /// <summary>A scoped value, active while everything is, whose value is <paramref name="value"/>.</summary>
    public BuiltScopedEntity<TValue> JustProvide<TValue>(TValue value) =>
        BuiltScopedEntity<TValue>.CreateWithValue(Plan, value);

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> BlockingProvide<TValue>(ScopedProvider<TValue> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, _) => Task.FromResult(provide()));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> BlockingProvide<TValue>(Func<T1, TValue> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!)));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide(ct));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<T1, CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide((T1)v[0]!, ct));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> BlockingProvideFrom<TValue>(Func<Scoped<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, _) => Task.FromResult(provide()));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> BlockingProvideFrom<TValue>(Func<T1, Scoped<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!)));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> AsyncProvideFrom<TValue>(Func<CancellationToken, Task<Scoped<TValue>>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, ct) => provide(ct));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> AsyncProvideFrom<TValue>(Func<T1, CancellationToken, Task<Scoped<TValue>>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, ct) => provide((T1)v[0]!, ct));
}
