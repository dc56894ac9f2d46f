namespace Google.Play.Games.Observables;

/// <summary>Test hooks of a <see cref="MutableProtoObservable{T}"/>: the observable ones, plus a way to set the state.</summary>
public interface IMutableProtoObservableTestInterface<T> : IAsyncObservableTestInterface<T>
{
    /// <summary>The current state.</summary>
    T GetCurrentState();

    /// <summary>Replaces the state, as the owner's commit would.</summary>
    void Commit(T newState, object? callerInfo = null, bool isDebugMessagingEnabled = false);
}
