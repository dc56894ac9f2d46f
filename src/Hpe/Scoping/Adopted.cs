namespace Google.Hpe.Scoping;

/// <summary>
/// The <see cref="IAdopted{T}"/> handed out by <see cref="ScopeHostBase.Adopt{T}"/>.
/// </summary>
internal sealed class Adopted<T> : IAdopted<T>
    where T : IScope
{
    public Adopted(T scope)
    {
        Scope = scope;
    }

    public T Scope { get; }

    public void Invalidate() => Scope.Invalidate();

    public void Invalidate(IScopeInvalidationReason reason) => Scope.Invalidate(reason);

    public void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new() => Scope.Invalidate<TReason>();
}
