namespace Google.Hpe.Scoping;

/// <summary>
/// Invalidation reason of a scope whose activation or scoped operation threw.
/// </summary>
public sealed class ScopeFailedReason : IScopeInvalidationReason
{
    /// <summary>Creates the reason for <paramref name="exception"/>.</summary>
    public ScopeFailedReason(Exception exception)
    {
        Exception = exception;
    }

    /// <summary>What the scope's work threw.</summary>
    public Exception Exception { get; }

    /// <inheritdoc />
    public override string ToString() => $"Failed: {Exception.GetType().Name}: {Exception.Message}";
}
