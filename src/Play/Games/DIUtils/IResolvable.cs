namespace Google.Play.Games.DIUtils;

/// <summary>
/// A service resolved from the program's service provider when <see cref="Resolve"/> is called,
/// rather than when the holder is built, so that a service is created only once it is needed.
/// Registered as an open generic (<see cref="Resolvable{T}"/>).
/// </summary>
public interface IResolvable<out T>
{
    /// <summary>
    /// Gets the service from the provider; throws when it can't be provided.
    /// </summary>
    T Resolve();
}
