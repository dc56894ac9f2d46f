namespace Google.Play.Games.Observables;

/// <summary>A handle that runs its unsubscribe action once, on the first <see cref="Dispose"/>.</summary>
internal sealed class Subscription : IDisposable
{
    private Action? _unsubscribe;

    public Subscription(Action unsubscribe) => _unsubscribe = unsubscribe;

    public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
}
