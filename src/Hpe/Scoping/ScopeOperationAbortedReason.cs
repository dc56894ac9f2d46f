namespace Google.Hpe.Scoping;

/// <summary>
/// Invalidation reason of a scope whose activation was aborted by a <see cref="ScopeOperationAbortedException"/>
/// that named no reason of its own.
/// </summary>
public sealed class ScopeOperationAbortedReason : SingletonReason<ScopeOperationAbortedReason>
{
}
