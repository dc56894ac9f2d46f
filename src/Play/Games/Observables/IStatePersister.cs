using Google.Protobuf;

namespace Google.Play.Games.Observables;

/// <summary>
/// Keeps observable states saved: each state change is handed to a save function, and at exit the
/// last states not yet saved are saved before the program ends.
/// </summary>
public interface IStatePersister
{
    /// <summary>
    /// Saves the state of <paramref name="state"/> now and after every change, with
    /// <paramref name="saveAsync"/>, until <paramref name="cancellationToken"/> is cancelled. A
    /// change made while a save runs is saved when that save ends; only the latest state is saved.
    /// </summary>
    Task Run<T>(IAsyncObservable<T> state, Func<T, Task> saveAsync, CancellationToken cancellationToken);

    /// <summary>
    /// Loads the stored <typeparamref name="T"/> message (an empty one when none was stored), passes
    /// it through <paramref name="create"/>, commits the result to <paramref name="target"/> and then
    /// keeps it saved as <see cref="Run{T}"/> does until <paramref name="ct"/> is cancelled.
    /// </summary>
    Task LoadValueInto<T>(MutableProtoObservable<T> target, Func<T, T> create, CancellationToken ct = default)
        where T : class, IMessage<T>, new();

    /// <summary>
    /// Stops the persistence loops (a save in progress is finished first) and saves every state
    /// whose latest value was not saved yet. Called once at exit, after the owners of the states
    /// have been stopped.
    /// </summary>
    Task FinalizePersistenceAsync();
}
