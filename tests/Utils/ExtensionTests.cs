using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class ExtensionTests
{
    private event EventHandler<int>? Changed;

    [Fact]
    public void TryInvoke_CallsEveryHandlerAndReportsFailures()
    {
        var received = new List<int>();
        var errors = new List<Exception>();
        Changed += (_, _) => throw new InvalidOperationException("first fails");
        Changed += (_, value) => received.Add(value);

        Changed.TryInvoke(this, 7, errors.Add);
        Changed.TryInvoke(this, 8);

        Assert.Equal(new[] { 7, 8 }, received);
        Assert.Equal("first fails", Assert.Single(errors).Message);
        ((EventHandler<int>?)null).TryInvoke(this, 1);
    }

    [Fact]
    public async Task WaitAsOwnerAsync_CancelsTheSourceItself()
    {
        var source = new TaskCompletionSource<int>();
        using var cancellation = new CancellationTokenSource();
        Task<int> wait = source.WaitAsOwnerAsync(cancellation.Token);

        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
        Assert.True(source.Task.IsCanceled);
        Assert.False(source.TrySetResult(1));

        var timedOut = new TaskCompletionSource<int>();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => timedOut.WaitAsOwnerAsync(TimeSpan.FromMilliseconds(20), CancellationToken.None));
        Assert.True(timedOut.Task.IsCanceled);

        var completed = new TaskCompletionSource<int>();
        completed.SetResult(5);
        Assert.Equal(5, await completed.WaitAsOwnerAsync(CancellationToken.None));
    }

    [Fact]
    public void TryGetCompletedResult_OnlyForSuccessfullyCompletedTasks()
    {
        Assert.True(Task.FromResult(3).TryGetCompletedResult(out int result));
        Assert.Equal(3, result);
        Assert.False(new TaskCompletionSource<int>().Task.TryGetCompletedResult(out _));
        Assert.False(Task.FromException<int>(new Exception()).TryGetCompletedResult(out _));
    }

    [Fact]
    public async Task CompletesWithinAsync_FalseOnTimeoutTrueForAnyCompletionThrowsOnCancel()
    {
        var pending = new TaskCompletionSource<bool>().Task;
        Assert.False(await pending.CompletesWithinAsync(TimeSpan.FromMilliseconds(20)));
        Assert.True(await Task.FromException(new TimeoutException()).CompletesWithinAsync(TimeSpan.FromSeconds(1)));
        Assert.True(await Task.FromCanceled(new CancellationToken(true)).CompletesWithinAsync(TimeSpan.FromSeconds(1)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            pending.CompletesWithinAsync(TimeSpan.FromSeconds(10), new CancellationToken(true)));
    }

    [Fact]
    public void ConvertHertzToPeriodNs_RoundsToNearestNanosecond()
    {
        Assert.Equal(16_666_667u, MonitorUtils.ConvertHertzToPeriodNs(60));
        Assert.Equal(6_944_444u, MonitorUtils.ConvertHertzToPeriodNs(144));
        Assert.Equal(0u, MonitorUtils.ConvertHertzToPeriodNs(0));
    }
}
