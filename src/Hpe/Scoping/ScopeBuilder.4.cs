namespace Google.Hpe.Scoping;

/// <summary>
/// Builds scoped work on a host once 4 scoped values (and the host) are active; see
/// <see cref="ScopeHostBase.WhenActive()"/>. Callbacks are given the first values, in order, and a token cancelled
/// when the scope of the work is invalidated.
/// </summary>
/// <typeparam name="T1">Type of value 1.</typeparam>
/// <typeparam name="T2">Type of value 2.</typeparam>
/// <typeparam name="T3">Type of value 3.</typeparam>
/// <typeparam name="T4">Type of value 4.</typeparam>
public sealed class ScopeBuilder<T1, T2, T3, T4>
{
    internal ScopePlan Plan { get; }

    internal ScopeBuilder(ScopePlan plan)
    {
        Plan = plan;
    }

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After(Func<CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step(ct)));

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After(Func<T1, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((T1)v[0]!, ct)));

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After(Func<T1, T2, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((T1)v[0]!, (T2)v[1]!, ct)));

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After(Func<T1, T2, T3, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, ct)));

    /// <summary>Waits for <paramref name="step"/> before the scope of the work becomes active.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After(Func<T1, T2, T3, T4, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!, ct)));

    /// <summary>Like <c>After</c>, with the first values seen as the given types.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After<TA1>(Func<TA1, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((TA1)v[0]!, ct)));

    /// <summary>Like <c>After</c>, with the first values seen as the given types.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After<TA1, TA2>(Func<TA1, TA2, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((TA1)v[0]!, (TA2)v[1]!, ct)));

    /// <summary>Like <c>After</c>, with the first values seen as the given types.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After<TA1, TA2, TA3>(Func<TA1, TA2, TA3, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((TA1)v[0]!, (TA2)v[1]!, (TA3)v[2]!, ct)));

    /// <summary>Like <c>After</c>, with the first values seen as the given types.</summary>
    public ScopeBuilder<T1, T2, T3, T4> After<TA1, TA2, TA3, TA4>(Func<TA1, TA2, TA3, TA4, CancellationToken, Task> step) =>
        new(Plan.WithStep((v, ct) => step((TA1)v[0]!, (TA2)v[1]!, (TA3)v[2]!, (TA4)v[3]!, ct)));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call(ct));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<T1, CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call((T1)v[0]!, ct));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<T1, T2, CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call((T1)v[0]!, (T2)v[1]!, ct));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<T1, T2, T3, CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, ct));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public BuiltScope AsyncCall(Func<T1, T2, T3, T4, CancellationToken, Task> call) =>
        BuiltScope.Create(Plan, (v, ct) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!, ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(Func<CancellationToken, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call(ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<T1, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call((T1)v[0]!, ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(Func<T1, T2, CancellationToken, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call((T1)v[0]!, (T2)v[1]!, ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(Func<T1, T2, T3, CancellationToken, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, ct));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public Task<TResult> AsyncReturn<TResult>(Func<T1, T2, T3, T4, CancellationToken, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, ct) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!, ct));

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

    /// <summary>
    /// Runs <paramref name="call"/> in a scope of its own once active - at once, on this thread, if everything is
    /// active already; awaiting the scope awaits the call.
    /// </summary>
    public BuiltScope BlockingCall(Action<T1, T2> call) =>
        BuiltScope.Create(Plan, (v, _) =>
        {
            call((T1)v[0]!, (T2)v[1]!);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Runs <paramref name="call"/> in a scope of its own once active - at once, on this thread, if everything is
    /// active already; awaiting the scope awaits the call.
    /// </summary>
    public BuiltScope BlockingCall(Action<T1, T2, T3> call) =>
        BuiltScope.Create(Plan, (v, _) =>
        {
            call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Runs <paramref name="call"/> in a scope of its own once active - at once, on this thread, if everything is
    /// active already; awaiting the scope awaits the call.
    /// </summary>
    public BuiltScope BlockingCall(Action<T1, T2, T3, T4> call) =>
        BuiltScope.Create(Plan, (v, _) =>
        {
            call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!);
            return Task.CompletedTask;
        });

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call()));

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<T1, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call((T1)v[0]!)));

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<T1, T2, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call((T1)v[0]!, (T2)v[1]!)));

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<T1, T2, T3, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!)));

    /// <summary>Runs <paramref name="call"/> once active (at once if everything is active) and returns its result.</summary>
    public Task<TResult> BlockingReturn<TResult>(Func<T1, T2, T3, T4, TResult> call) =>
        ScopedCalls.ReturnAsync(Plan, (v, _) => Task.FromResult(call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!)));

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
    public BuiltScopedEntity<TValue> BlockingProvide<TValue>(Func<T1, T2, TValue> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!, (T2)v[1]!)));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> BlockingProvide<TValue>(Func<T1, T2, T3, TValue> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!)));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> BlockingProvide<TValue>(Func<T1, T2, T3, T4, TValue> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!)));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide(ct));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<T1, CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide((T1)v[0]!, ct));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<T1, T2, CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide((T1)v[0]!, (T2)v[1]!, ct));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<T1, T2, T3, CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, ct));

    /// <summary>A scoped value, active while everything is, whose value <paramref name="provide"/> computes on activation.</summary>
    public BuiltScopedEntity<TValue> AsyncProvide<TValue>(Func<T1, T2, T3, T4, CancellationToken, Task<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvided(Plan, (v, ct) => provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!, ct));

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
    public BuiltScopedEntity<TValue> BlockingProvideFrom<TValue>(Func<T1, T2, Scoped<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!, (T2)v[1]!)));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> BlockingProvideFrom<TValue>(Func<T1, T2, T3, Scoped<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!)));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> BlockingProvideFrom<TValue>(Func<T1, T2, T3, T4, Scoped<TValue>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, _) => Task.FromResult(provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!)));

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

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> AsyncProvideFrom<TValue>(Func<T1, T2, CancellationToken, Task<Scoped<TValue>>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, ct) => provide((T1)v[0]!, (T2)v[1]!, ct));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> AsyncProvideFrom<TValue>(Func<T1, T2, T3, CancellationToken, Task<Scoped<TValue>>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, ct) => provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, ct));

    /// <summary>
    /// A scoped value that, on activation, takes the value and the life of the scoped value <paramref name="provide"/>
    /// returns.
    /// </summary>
    public BuiltScopedEntity<TValue> AsyncProvideFrom<TValue>(Func<T1, T2, T3, T4, CancellationToken, Task<Scoped<TValue>>> provide) =>
        BuiltScopedEntity<TValue>.CreateProvidedFrom(Plan, (v, ct) => provide((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!, ct));
}
