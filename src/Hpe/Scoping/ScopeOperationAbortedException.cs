namespace Google.Hpe.Scoping;

/// <summary>
/// Thrown by the work that activates a scope (an activation hook, an <c>After</c> step or a provider) to give up
/// on the activation: the scope is then invalidated with <see cref="InvalidationReason"/>, or with
/// <see cref="ScopeOperationAbortedReason"/> when none is set.
/// </summary>
public class ScopeOperationAbortedException : Exception
{
    /// <summary>Creates the exception.</summary>
    public ScopeOperationAbortedException()
        : base("The scope operation was aborted")
    {
    }

    /// <summary>The reason to invalidate the scope with; null for the default.</summary>
    public IScopeInvalidationReason? InvalidationReason { get; init; }
}
