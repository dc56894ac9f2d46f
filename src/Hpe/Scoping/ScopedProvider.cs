namespace Google.Hpe.Scoping;

/// <summary>
/// Supplies the value of a scoped entity when the entity activates (see <c>BlockingProvide</c>).
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
public delegate T ScopedProvider<out T>();
