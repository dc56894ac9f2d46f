namespace Google.Play.Games.Observables;

/// <summary>
/// How far one subscriber of an observable is: whether it is handling a change and how many changes
/// wait for it. Used by <see cref="IAsyncObservableTestInterface{T}.WaitUntilIdleAsync"/>.
/// </summary>
internal sealed class SubscriberProgress
{
    private readonly Func<int> _waitingCount;
    private volatile bool _isBusy;

    public SubscriberProgress(Func<int> waitingCount)
    {
        _waitingCount = waitingCount;
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => _isBusy = value;
    }

    public bool IsIdle => !IsBusy && _waitingCount() == 0;
}
