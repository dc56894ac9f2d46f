namespace Google.Hpe.Scoping;

/// <summary>
/// A span of the program's life: it becomes active once everything it depends on is active, and is invalidated
/// (for good) when it is told to be or when something it depends on is invalidated.
/// </summary>
public interface IScope
{
    /// <summary>Name used in logs and messages.</summary>
    string Name { get; }

    /// <summary>Where the scope is in its life.</summary>
    LifeStage LifeStage { get; }

    /// <summary>True until the scope is active or invalidated.</summary>
    bool IsPending { get; }

    /// <summary>True while the scope is active.</summary>
    bool IsActive { get; }

    /// <summary>True until the scope is invalidated.</summary>
    bool IsValid { get; }

    /// <summary>True once the scope is invalidated.</summary>
    bool IsInvalidated { get; }

    /// <summary>Cancelled when the scope is invalidated.</summary>
    CancellationToken InvalidationToken { get; }

    /// <summary>
    /// Completes when the scope is active; throws <see cref="ScopeInvalidatedException"/> if it is invalidated
    /// instead.
    /// </summary>
    Task WaitForActivationAsync();

    /// <summary>
    /// Completes once the scope is invalidated and its invalidation work, and that of the scopes invalidated with
    /// it, has finished.
    /// </summary>
    Task WaitForInvalidationAsync();

    /// <summary>
    /// The reason this scope was invalidated: its own, or that of the scope whose invalidation took it down. Null
    /// while it is valid.
    /// </summary>
    IScopeInvalidationReason? FindInvalidationReason();

    /// <summary>Invalidates the scope with no particular reason.</summary>
    void Invalidate();

    /// <summary>Invalidates the scope with <paramref name="reason"/>.</summary>
    void Invalidate(IScopeInvalidationReason reason);

    /// <summary>Invalidates the scope with the single instance of <typeparamref name="TReason"/>.</summary>
    void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new();
}
