namespace Google.Hpe.Scoping;

/// <summary>
/// Something that hosts scopes: what it builds, adopts or hosts lives within its own scope (see
/// <see cref="ScopeHostBase"/>).
/// </summary>
public interface IScopeHost
{
}
