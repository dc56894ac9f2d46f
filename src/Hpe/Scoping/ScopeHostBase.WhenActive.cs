namespace Google.Hpe.Scoping;

/// <content>The <c>WhenActive</c> entry points.</content>
public abstract partial class ScopeHostBase
{
    /// <summary>
    /// Starts building scoped work that runs in a scope of its own within this host's scope: it waits until this
    /// host's scope is active and is invalidated with it.
    /// </summary>
    public ScopeBuilder WhenActive() => new(new ScopePlan(this));

    /// <summary>
    /// A scoped value within this host's scope whose value <paramref name="provide"/> returns once the host is active;
    /// if the value is a scope itself, it is active once that scope is and invalidated with it. If
    /// <paramref name="provide"/> throws, the scoped value is invalidated.
    /// </summary>
    public BuiltScopedEntity<T> WhenActive<T>(Func<T> provide) =>
        BuiltScopedEntity<T>.CreateFollowing(new ScopePlan(this), provide);

    /// <summary>Like <see cref="WhenActive()"/>, also waiting for <paramref name="scope"/>, which carries no value.</summary>
    public ScopeBuilder WhenActive(IScope scope) => new(new ScopePlan(this).WithDependency(scope));

    /// <summary>
    /// Like <see cref="WhenActive()"/>, also waiting for the scoped values given (and invalidated with them); their
    /// values are handed to the callbacks.
    /// </summary>
    public ScopeBuilder<T1> WhenActive<T1>(Scoped<T1> scoped1) =>
        new(new ScopePlan(this).WithScopedValue(scoped1));

    /// <summary>
    /// Like <see cref="WhenActive()"/>, also waiting for the scoped values given (and invalidated with them); their
    /// values are handed to the callbacks.
    /// </summary>
    public ScopeBuilder<T1, T2> WhenActive<T1, T2>(Scoped<T1> scoped1, Scoped<T2> scoped2) =>
        new(new ScopePlan(this).WithScopedValue(scoped1).WithScopedValue(scoped2));

    /// <summary>
    /// Like <see cref="WhenActive()"/>, also waiting for the scoped values given (and invalidated with them); their
    /// values are handed to the callbacks.
    /// </summary>
    public ScopeBuilder<T1, T2, T3> WhenActive<T1, T2, T3>(Scoped<T1> scoped1, Scoped<T2> scoped2, Scoped<T3> scoped3) =>
        new(new ScopePlan(this).WithScopedValue(scoped1).WithScopedValue(scoped2).WithScopedValue(scoped3));

    /// <summary>
    /// Like <see cref="WhenActive()"/>, also waiting for the scoped values given (and invalidated with them); their
    /// values are handed to the callbacks.
    /// </summary>
    public ScopeBuilder<T1, T2, T3, T4> WhenActive<T1, T2, T3, T4>(Scoped<T1> scoped1, Scoped<T2> scoped2, Scoped<T3> scoped3, Scoped<T4> scoped4) =>
        new(new ScopePlan(this).WithScopedValue(scoped1).WithScopedValue(scoped2).WithScopedValue(scoped3).WithScopedValue(scoped4));
}
