using Google.Hpe.Utils.Timing;
using Xunit;

namespace Google.Hpe.Service.Tests.Timing;

public sealed class DelayerExtensionsTests
{
    [Fact]
    public async Task WaitAsyncTellsCompletionFromTimeoutAndThrowsOnCancellation()
    {
        var clock = Clock.Instance;
        var never = new TaskCompletionSource().Task;

        Assert.True(await Task.Delay(20).WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None, clock));
        Assert.True(await Task.FromException(new InvalidOperationException())
            .WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None, clock));
        Assert.False(await never.WaitAsync(TimeSpan.FromMilliseconds(50), CancellationToken.None, clock));

        using var source = new CancellationTokenSource();
        var wait = never.WaitAsync(TimeSpan.FromMinutes(5), source.Token, clock);
        source.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
    }

    [Fact]
    public async Task CancelAfterAsyncCancelsTheSourceOnceTheDelayHasPassed()
    {
        using var source = new CancellationTokenSource();
        var cancelling = source.CancelAfterAsync(Clock.Instance, TimeSpan.FromMilliseconds(80));
        Assert.False(source.IsCancellationRequested);
        await cancelling;
        Assert.True(source.IsCancellationRequested);

        // A source disposed before the delay ends is left alone.
        var disposed = new CancellationTokenSource();
        var pending = disposed.CancelAfterAsync(Clock.Instance, TimeSpan.FromMilliseconds(50));
        disposed.Dispose();
        await pending;
    }
}
