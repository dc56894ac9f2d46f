namespace Google.Hpe.Scoping;

/// <summary>
/// Asynchronous work on the value of an active scope, given a token cancelled when the scope is invalidated
/// (see <c>AsyncReturn</c>).
/// </summary>
/// <typeparam name="T">Type of the scoped value.</typeparam>
/// <typeparam name="TResult">Type of the result.</typeparam>
public delegate Task<TResult> ScopedAsyncFunction<in T, TResult>(T value, CancellationToken cancellationToken);
