namespace Google.Hpe.Scoping;

/// <summary>
/// Base of invalidation reasons that carry no data: each such reason type has one shared <see cref="Instance"/>.
/// </summary>
/// <typeparam name="T">The reason type itself.</typeparam>
public abstract class SingletonReason<T> : IScopeInvalidationReason
    where T : SingletonReason<T>, new()
{
    /// <summary>The one instance of <typeparamref name="T"/>.</summary>
    public static T Instance { get; } = new T();

    /// <inheritdoc />
    public override string ToString() => typeof(T).Name;
}
