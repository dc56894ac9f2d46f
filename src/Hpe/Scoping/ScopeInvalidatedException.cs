namespace Google.Hpe.Scoping;

/// <summary>
/// Thrown when a scoped operation can't run or complete because a scope it depends on was invalidated.
/// </summary>
public class ScopeInvalidatedException : Exception
{
    private readonly IScope? _scope;

    /// <summary>Creates the exception for the invalidated <paramref name="scope"/>.</summary>
    public ScopeInvalidatedException(IScope? scope)
        : base($"Scope {scope?.Name ?? "(none)"} was invalidated")
    {
        _scope = scope;
        WasActive = scope is Scope { WasActive: true };
    }

    /// <summary>
    /// Whether the scope had been active before it was invalidated (rather than invalidated while it waited to
    /// become active).
    /// </summary>
    public bool WasActive { get; }

    /// <summary>The reason the scope was invalidated, if one is known.</summary>
    public IScopeInvalidationReason? FindInvalidationReason() => _scope?.FindInvalidationReason();
}
