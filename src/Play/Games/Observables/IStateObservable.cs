namespace Google.Play.Games.Observables;

/// <summary>
/// A read-only view of a state owned by someone else: it can be read and followed, but not changed.
/// </summary>
public interface IStateObservable<T> : IAsyncObservable<T>
{
}
