namespace Google.Hpe.Scoping;

/// <summary>
/// The <c>WhenActive</c> callbacks that take values but no cancellation token. They are extension methods so that,
/// for a lambda that fits both (such as <c>_ => ...</c>), the builder's own method taking a token is chosen.
/// </summary>
public static class ScopeBuilderExtensions
{
    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1>(this ScopeBuilder<T1> builder, Func<T1, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, TResult>(this ScopeBuilder<T1> builder, Func<T1, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2>(this ScopeBuilder<T1, T2> builder, Func<T1, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, TResult>(this ScopeBuilder<T1, T2> builder, Func<T1, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2>(this ScopeBuilder<T1, T2> builder, Func<T1, T2, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, TResult>(this ScopeBuilder<T1, T2> builder, Func<T1, T2, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3>(this ScopeBuilder<T1, T2, T3> builder, Func<T1, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, TResult>(this ScopeBuilder<T1, T2, T3> builder, Func<T1, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3>(this ScopeBuilder<T1, T2, T3> builder, Func<T1, T2, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, TResult>(this ScopeBuilder<T1, T2, T3> builder, Func<T1, T2, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3>(this ScopeBuilder<T1, T2, T3> builder, Func<T1, T2, T3, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, TResult>(this ScopeBuilder<T1, T2, T3> builder, Func<T1, T2, T3, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3, T4>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, T4, TResult>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3, T4>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, T2, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, T4, TResult>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, T2, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3, T4>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, T2, T3, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, T4, TResult>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, T2, T3, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!));

    /// <summary>Runs <paramref name="call"/> in a scope of its own once active; awaiting the scope awaits the call.</summary>
    public static BuiltScope AsyncCall<T1, T2, T3, T4>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, T2, T3, T4, Task> call) =>
        BuiltScope.Create(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!));

    /// <summary>Runs <paramref name="call"/> once active and returns its result.</summary>
    public static Task<TResult> AsyncReturn<T1, T2, T3, T4, TResult>(this ScopeBuilder<T1, T2, T3, T4> builder, Func<T1, T2, T3, T4, Task<TResult>> call) =>
        ScopedCalls.ReturnAsync(builder.Plan, (v, _) => call((T1)v[0]!, (T2)v[1]!, (T3)v[2]!, (T4)v[3]!));
}
