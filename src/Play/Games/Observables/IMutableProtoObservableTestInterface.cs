namespace Google.Play.Games.Observables;

/// <summary>Test hooks of a <see cref="MutableProtoObservable{T}"/>.</summary>
public interface IMutableProtoObservableTestInterface<T> : IAsyncObservableTestInterface<T>
{
}
