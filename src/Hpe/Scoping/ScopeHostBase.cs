using Google.Hpe.Scoping.ScopeHost;
using Google.Play.Games.DIUtils;

namespace Google.Hpe.Scoping;

/// <summary>
/// What scopes, modules and scope-hosted objects share: a scope of their own (the scope itself, the module's
/// scope, the hosted object's scope) within which what they build, adopt and host lives. Callers name this type
/// <c>ScopeHost</c>.
/// </summary>
public abstract partial class ScopeHostBase : IScopeHost
{
    private protected ScopeHostBase()
    {
    }

    /// <summary>Cancelled when this host's scope is invalidated.</summary>
    public CancellationToken HostInvalidationToken => HostScopeCore.InvalidationToken;

    /// <summary>The scope within which what this host builds, adopts and hosts lives.</summary>
    internal abstract Scope HostScopeCore { get; }

    /// <summary>
    /// Gate for <see cref="RepeatScopeBuilder{T}.EachAvailableAfter(Func{IScope, CancellationToken, Task})"/>:
    /// a new scope is built only once the previous one has completed its invalidation.
    /// </summary>
    public static Task PreviousScopeCompletesInvalidation(IScope previousScope, CancellationToken cancellationToken)
    {
        return previousScope.WaitForInvalidationAsync().WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Takes <paramref name="hosted"/> in: its scope is invalidated with this host's, and activates only once this
    /// host's scope is active.
    /// </summary>
    /// <returns><paramref name="hosted"/>.</returns>
    public T Host<T>(T hosted)
        where T : IScopeHosted
    {
        hosted.HostScope.AddDependency(HostScopeCore);
        return hosted;
    }

    /// <summary>
    /// Adopts <paramref name="scope"/>: it activates once this host's scope is active and is invalidated with it.
    /// </summary>
    public IAdopted<T> Adopt<T>(T scope)
        where T : IScope
    {
        var child = Scope.AsScope(scope);
        child.AddDependency(HostScopeCore);
        child.Start();
        return new Adopted<T>(scope);
    }

    /// <summary>
    /// Creates a scoped value, living within this host's scope, whose value is provided later with
    /// <see cref="ScopedEntitySource{T}.TryProvide"/>.
    /// </summary>
    public ScopedEntitySource<T> CreateScopedEntitySource<T>()
    {
        var source = new ScopedEntitySource<T>($"{HostScopeCore.Name}.Source<{typeof(T).Name}>");
        source.AddDependency(HostScopeCore);
        source.Start();
        return source;
    }

    /// <summary>
    /// Supplies scoped values built by <paramref name="build"/> one after another: a new one once the previous one
    /// is invalidated (see <see cref="RepeatScopeBuilder{T}"/>). <paramref name="build"/> is given the previous
    /// scope (an invalidated one the first time).
    /// </summary>
    public RepeatScopeBuilder<T> Repeatedly<T>(Func<IScope, BuiltScopedEntity<T>> build)
    {
        return new RepeatScopeBuilder<T>(this, build);
    }

    /// <summary>
    /// Resolves a service; if it is a module (or another scope host), waits until it is active.
    /// Throws <see cref="ScopeInvalidatedException"/> if this host's scope is invalidated first.
    /// </summary>
    public async Task<T> ResolveAsync<T>(IResolvable<T> resolvable)
    {
        var service = resolvable.Resolve();
        if (service is ScopeHostBase host)
        {
            await HostScopeCore.WaitForActivationOfAsync(host.HostScopeCore);
        }

        return service;
    }

    /// <summary>
    /// Waits until the program stage <typeparamref name="TStage"/> of a module is active, then resolves it.
    /// Throws <see cref="ScopeInvalidatedException"/> if this host's scope is invalidated first.
    /// </summary>
    /// <param name="resolvable">Resolves the service.</param>
    /// <param name="moduleResolvable">
    /// The same service seen as a module of <typeparamref name="TStage"/>; it names the stage, so that the type
    /// arguments can be inferred.
    /// </param>
    public async Task<T> ResolveAsync<T, TStage>(
        IResolvable<T> resolvable, IResolvable<IModule<TStage>>? moduleResolvable = null)
        where TStage : ProgramStageScope<TStage>, new()
    {
        await HostScopeCore.WaitForActivationOfAsync(ProgramStageScope<TStage>.Instance);
        return resolvable.Resolve();
    }

    /// <summary>Whether a module of the program stage <typeparamref name="TStage"/> can be resolved now.</summary>
    public bool CanResolve<TStage>(IResolvable<IModule<TStage>> moduleResolvable)
        where TStage : ProgramStageScope<TStage>, new()
    {
        return ProgramStageScope<TStage>.Instance.IsActive;
    }
}
