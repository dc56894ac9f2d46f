using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Google.Play.Games.Observables;

/// <summary>
/// The changes of a (selected part of a) state, as a subscriber sees them. Each enumeration
/// subscribes anew: it starts with the state at that time (paired with the default value as the
/// previous one) and then gets each change that its <see cref="ChangeDetector{T}"/> accepts.
/// Enumeration ends by throwing <see cref="OperationCanceledException"/> when the token is
/// cancelled.
/// </summary>
public sealed class AsyncStateChangeEnumerable<T> : IAsyncEnumerable<StateChange<T>>
{
    private readonly Func<CancellationToken, IAsyncEnumerable<StateChange<T>>> _enumerate;
    private readonly CancellationToken _cancellationToken;

    private AsyncStateChangeEnumerable(
        Func<CancellationToken, IAsyncEnumerable<StateChange<T>>> enumerate,
        CancellationToken cancellationToken)
    {
        _enumerate = enumerate;
        _cancellationToken = cancellationToken;
    }

    internal static AsyncStateChangeEnumerable<T> Create<TSource>(IAsyncObservable<TSource> source,
        Func<TSource, T> selector, ChangeDetector<T>? changeDetector, bool latestOnly,
        TimeSpan? checkingInterval, CancellationToken cancellationToken) =>
        new(ct => EnumerateAsync(source, selector, changeDetector ?? ObservableUtil.DefaultChangeDetector<T>(),
            latestOnly, checkingInterval, ct), cancellationToken);

    public IAsyncEnumerator<StateChange<T>> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        var token = cancellationToken.CanBeCanceled && _cancellationToken.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken).Token
            : cancellationToken.CanBeCanceled ? cancellationToken : _cancellationToken;
        return _enumerate(token).GetAsyncEnumerator(token);
    }

    private static async IAsyncEnumerable<StateChange<T>> EnumerateAsync<TSource>(
        IAsyncObservable<TSource> source, Func<TSource, T> selector, ChangeDetector<T> changeDetector,
        bool latestOnly, TimeSpan? checkingInterval, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = latestOnly
            ? Channel.CreateBounded<TSource>(new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
            })
            : Channel.CreateUnbounded<TSource>();
        var progress = new SubscriberProgress(() => channel.Reader.Count);
        var tracker = source as AsyncObservable<TSource>;
        tracker?.AddSubscriber(progress);
        using var subscription = source.Subscribe(state => channel.Writer.TryWrite(state));
        try
        {
            var seenFirst = false;
            T previous = default!;
            while (true)
            {
                progress.IsBusy = false;
                if (!channel.Reader.TryRead(out var state))
                {
                    await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                progress.IsBusy = true;
                cancellationToken.ThrowIfCancellationRequested();
                if (!seenFirst && ObservableUtil.IsDefault(state))
                {
                    // No state yet: the first change is the first real state.
                    continue;
                }

                var selected = selector(ObservableUtil.CopyOf(state));
                if (!seenFirst)
                {
                    seenFirst = true;
                    previous = selected;
                    yield return new StateChange<T>(default!, selected);
                }
                else if (changeDetector(previous, selected))
                {
                    var change = new StateChange<T>(previous, selected);
                    previous = selected;
                    yield return change;
                }
                else
                {
                    continue;
                }

                if (checkingInterval is { } interval && interval > TimeSpan.Zero)
                {
                    progress.IsBusy = false;
                    await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            tracker?.RemoveSubscriber(progress);
        }
    }
}
