namespace Google.Hpe.Scoping;

/// <summary>
/// Supplies the value of a scoped entity asynchronously when the entity activates, given a token cancelled when
/// the entity is invalidated (see <c>AsyncProvide</c>).
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
public delegate Task<T> ScopedAsyncProvider<T>(CancellationToken cancellationToken);
