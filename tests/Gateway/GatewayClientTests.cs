using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Gateway;
using Google.Play.Games.Service.GatewayClient.Api;
using Grpc.Core;
using Xunit;

namespace Google.Hpe.Service.Tests.Gateway;

public class GatewayRetryHelperTests
{
    private sealed class RecordingDelayer : IDelayerLite
    {
        public List<TimeSpan> Delays { get; } = new();

        public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            Delays.Add(delay);
            return Task.CompletedTask;
        }
    }

    private static readonly RetryStrategy Strategy = RetryStrategy.ExponentialBackoff(3, TimeSpan.FromMilliseconds(100));

    [Fact]
    public async Task UnavailableIsRetriedWithTheStrategysDelaysUntilTheCallSucceeds()
    {
        var delayer = new RecordingDelayer();
        var attempts = 0;

        await GatewayRetryHelper.ExecuteWithRetryAsync(_ =>
        {
            if (++attempts < 3)
                throw new RpcException(new Status(StatusCode.Unavailable, "down"));
            return Task.CompletedTask;
        }, Strategy, StatusCode.Unavailable, delayer);

        Assert.Equal(3, attempts);
        Assert.Equal(new[] { TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200) }, delayer.Delays);
    }

    [Fact]
    public async Task GivesUpAfterMaxAttemptsAndThrowsTheLastError()
    {
        var delayer = new RecordingDelayer();
        var attempts = 0;

        var e = await Assert.ThrowsAsync<RpcException>(() => GatewayRetryHelper.ExecuteWithRetryAsync(_ =>
        {
            attempts++;
            throw new RpcException(new Status(StatusCode.Unavailable, "down"));
        }, Strategy, StatusCode.Unavailable, delayer));

        Assert.Equal(StatusCode.Unavailable, e.StatusCode);
        Assert.Equal(3, attempts);
        Assert.Equal(2, delayer.Delays.Count);
    }

    [Fact]
    public async Task OtherErrorsAreNotRetried()
    {
        var delayer = new RecordingDelayer();
        var attempts = 0;

        await Assert.ThrowsAsync<RpcException>(() => GatewayRetryHelper.ExecuteWithRetryAsync(_ =>
        {
            attempts++;
            throw new RpcException(new Status(StatusCode.PermissionDenied, "no"));
        }, Strategy, StatusCode.Unavailable, delayer));
        await Assert.ThrowsAsync<PcIdUnavailableException>(() => GatewayRetryHelper.ExecuteWithRetryAsync(_ =>
        {
            attempts++;
            throw new PcIdUnavailableException();
        }, Strategy, StatusCode.Unavailable, delayer));

        Assert.Equal(2, attempts);
        Assert.Empty(delayer.Delays);
    }
}

public class GrpcChannelCreatorTests
{
    [Fact]
    public void EndpointWithoutSchemeIsReachedOverTls()
    {
        Assert.Equal(new Uri("https://gateway.example:443"), GrpcChannelCreator.ToAddress("gateway.example:443"));
        Assert.Equal(new Uri("http://127.0.0.1:8080"), GrpcChannelCreator.ToAddress("http://127.0.0.1:8080"));
        Assert.Throws<ArgumentException>(() => GrpcChannelCreator.ToAddress(""));
    }

    [Fact]
    public void EveryCallCarriesKeyLocaleAndBinaryExtensionsAndATokenOnlyWhenGiven()
    {
        var extensions = new Dictionary<string, byte[]> { ["x-goog-ext-1-bin"] = new byte[] { 1, 2, 3 } };

        var withoutToken = GrpcChannelCreator.AddHeaders(new Metadata(), "en-US", null, extensions, "key");
        var withToken = GrpcChannelCreator.AddHeaders(new Metadata(), "en-US", "tok", extensions, "key");

        Assert.Equal("key", withoutToken.GetValue("x-goog-api-key"));
        Assert.Equal("en-US", withoutToken.GetValue("accept-language"));
        Assert.Equal(new byte[] { 1, 2, 3 }, withoutToken.GetValueBytes("x-goog-ext-1-bin"));
        Assert.Null(withoutToken.Get("authorization"));
        Assert.Equal("Bearer tok", withToken.GetValue("authorization"));
    }
}
