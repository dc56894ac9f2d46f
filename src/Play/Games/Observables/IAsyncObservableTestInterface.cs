namespace Google.Play.Games.Observables;

/// <summary>Test hooks of an observable.</summary>
public interface IAsyncObservableTestInterface<T>
{
    /// <summary>
    /// Completes once every subscriber has taken all changes made so far and asked for the next
    /// one. The result is true when there were changes still being delivered.
    /// </summary>
    Task<bool> WaitUntilIdleAsync();
}
