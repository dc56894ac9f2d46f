namespace Google.Hpe.Scoping;

/// <summary>
/// Something with a scope of its own that a host can take in with <see cref="ScopeHostBase.Host{T}"/>, so that
/// its scope lives within the host's (see <see cref="ScopeHosted"/>).
/// </summary>
public interface IScopeHosted
{
    /// <summary>The scope of this object.</summary>
    Scope HostScope { get; }
}
