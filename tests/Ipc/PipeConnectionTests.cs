using System.IO.Pipes;
using Google.Hpe.Service.Ipc;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Xunit;

namespace Google.Hpe.Service.Tests.Ipc;

public class PipeConnectionTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    private static string NewPipeName() => $"ipc-test-{Guid.NewGuid():N}";

    [Fact]
    public async Task BytePipe_CarriesFramesBothWays_AndReportsThePeerClosingOnce()
    {
        var name = NewPipeName();
        using var connection = new BytePipeConnection(new NamedPipeService().CreateByteNamedPipe(name, 1), "test");
        var statuses = new List<bool>();
        connection.ConnectionStatusChanged += (_, e) => statuses.Add(e.Connected);
        var peer = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        var frames = new BigEndianSizePrefixedWireProtocol(Logger.ForTag("PipeConnectionTests"));

        await Task.WhenAll(connection.OpenAsync(), peer.ConnectAsync()).WaitAsync(_timeout);
        await frames.WriteAsync(connection, new byte[] { 1, 2, 3 });
        var written = new byte[7];
        await peer.ReadExactlyAsync(written).AsTask().WaitAsync(_timeout);
        await peer.WriteAsync(new byte[] { 0, 0, 0, 2, 9, 8 });
        var read = await frames.ReadAsync(connection).WaitAsync(_timeout);
        peer.Dispose();

        Assert.Equal(new byte[] { 0, 0, 0, 3, 1, 2, 3 }, written);
        Assert.Equal(new byte[] { 9, 8 }, read);
        await Assert.ThrowsAsync<IpcException>(() => frames.ReadAsync(connection).WaitAsync(_timeout));
        Assert.False(connection.Connected);
        await Assert.ThrowsAsync<IpcException>(() => connection.WriteAsync(new byte[] { 1 }, default));
        connection.Dispose();
        Assert.Equal(new[] { true, false }, statuses);
    }

    [Fact]
    public async Task Open_GivesUpWithOperationCanceled_WhenNoPeerConnectsInTime()
    {
        using var connection = new BytePipeConnection(
            new NamedPipeService().CreateByteNamedPipe(NewPipeName(), 1), "test");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => connection.OpenAsync(TimeSpan.FromMilliseconds(100)).WaitAsync(_timeout));
        Assert.False(connection.Connected);
    }
}
