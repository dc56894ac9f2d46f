namespace Google.Hpe.Scoping;

/// <summary>
/// Supplies, asynchronously, the value of a scoped entity when the entity activates (see <c>AsyncProvide</c>),
/// given a token cancelled when the entity's scope is invalidated before the value is ready.
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
public delegate Task<T> ScopedAsyncProvider<T>(CancellationToken cancellationToken);
