namespace Google.Play.Games.DIUtils;

/// <summary>
/// Resolves a <typeparamref name="T"/> from the program's service provider when asked, rather than when the
/// object holding it is built.
/// </summary>
/// <typeparam name="T">The service type.</typeparam>
public interface IResolvable<out T>
{
    /// <summary>Resolves the service.</summary>
    T Resolve();
}
