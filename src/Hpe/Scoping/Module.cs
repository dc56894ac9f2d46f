using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping;

/// <summary>
/// Base of the program's modules: singletons whose scope is active while the program stage
/// <typeparamref name="TStage"/> is. What a module builds with <c>WhenActive(...)</c>, adopts or hosts lives
/// within that scope, which is invalidated when the program shuts down.
/// </summary>
/// <typeparam name="TStage">The program stage the module lives in.</typeparam>
public abstract class Module<TStage> : ScopeHostBase, IModule<TStage>
    where TStage : ProgramStageScope<TStage>, new()
{
    private readonly ModuleScope _moduleScope;

    /// <summary>Creates the module.</summary>
    /// <param name="name">The module's name; the type name when null.</param>
    /// <param name="scopingName">The name of the module's scope; <paramref name="name"/> when null.</param>
    protected Module(string? name = null, string? scopingName = null)
        : this(name, scopingName, null)
    {
    }

    private protected Module(string? name, string? scopingName, IScope? variantStage)
    {
        _moduleScope = new ModuleScope(scopingName ?? name ?? GetType().Name);
        _moduleScope.AddDependency(ProgramStageScope<TStage>.Instance);
        if (variantStage != null)
        {
            _moduleScope.AddDependency(variantStage);
        }

        // Started once the derived constructor has run, so no scoped work starts on a half-built module.
        _moduleScope.StartLater();
    }

    /// <summary>Cancelled when the module's scope is invalidated, at shutdown.</summary>
    public CancellationToken ModuleShutdownToken => _moduleScope.InvalidationToken;

    internal override Scope HostScopeCore => _moduleScope;

    /// <summary>The scope of a module.</summary>
    private sealed class ModuleScope : Scope
    {
        public ModuleScope(string name)
            : base(name)
        {
        }
    }
}
