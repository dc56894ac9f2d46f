namespace Google.Hpe.Scoping;

/// <summary>
/// A scope adopted by a host with <see cref="ScopeHostBase.Adopt{T}"/>: it activates once the host is active and
/// is invalidated with the host, or earlier through this handle.
/// </summary>
/// <typeparam name="T">Type of the adopted scope.</typeparam>
public interface IAdopted<out T>
    where T : IScope
{
    /// <summary>The adopted scope.</summary>
    T Scope { get; }

    /// <summary>Invalidates the adopted scope.</summary>
    void Invalidate();

    /// <summary>Invalidates the adopted scope with <paramref name="reason"/>.</summary>
    void Invalidate(IScopeInvalidationReason reason);

    /// <summary>Invalidates the adopted scope with the single instance of <typeparamref name="TReason"/>.</summary>
    void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new();
}
