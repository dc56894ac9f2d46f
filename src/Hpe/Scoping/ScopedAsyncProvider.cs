namespace Google.Hpe.Scoping;

/// <summary>
/// Supplies, asynchronously, the value of a scoped entity when the entity activates (see <c>AsyncProvide</c>), given a
/// token cancelled when the entity is invalidated.
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
public delegate Task<T> ScopedAsyncProvider<T>(CancellationToken cancellationToken);
