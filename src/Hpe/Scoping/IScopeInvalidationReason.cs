namespace Google.Hpe.Scoping;

/// <summary>
/// Why a scope was invalidated. Passed to <see cref="Scope.Invalidate(IScopeInvalidationReason)"/> and found again
/// through <see cref="IScope.FindInvalidationReason"/> on the scope and on every scope invalidated because of it.
/// </summary>
public interface IScopeInvalidationReason
{
}
