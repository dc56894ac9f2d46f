using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Scoping;

/// <summary>
/// Base of objects that are not scopes themselves but own one: what they build with <c>WhenActive(...)</c>,
/// adopt or host lives within it. Their scope lives within the parent given at construction - the program's
/// <see cref="TopLevelScope"/> by default - and, once a host takes them in with
/// <see cref="ScopeHostBase.Host{T}"/>, within that host's scope as well.
/// </summary>
public abstract class ScopeHosted : ScopeHostBase, IScopeHosted
{
    private readonly HostedScope _scope;

    /// <summary>Creates the object and its scope.</summary>
    /// <param name="parent">The scope its scope lives within; the top-level scope when null.</param>
    protected ScopeHosted(IScope? parent = null)
    {
        _scope = new HostedScope(GetType().Name);
        _scope.AddDependency(parent ?? TopLevelScope.Instance);

        // Started once the derived constructor has run, so no scoped work starts on a half-built object.
        _scope.StartLater();
    }

    /// <inheritdoc />
    public Scope HostScope => _scope;

    internal override Scope HostScopeCore => _scope;

    /// <summary>The scope of a <see cref="ScopeHosted"/>.</summary>
    private sealed class HostedScope : Scope
    {
        public HostedScope(string name)
            : base(name)
        {
        }
    }
}
