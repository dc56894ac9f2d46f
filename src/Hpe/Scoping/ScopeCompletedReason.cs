namespace Google.Hpe.Scoping;

/// <summary>
/// Invalidation reason of a scope built for one call (<c>AsyncCall</c>, <c>BlockingCall</c>, ...) once the call
/// has returned.
/// </summary>
public sealed class ScopeCompletedReason : SingletonReason<ScopeCompletedReason>
{
}
