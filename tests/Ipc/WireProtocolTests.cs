using System.Buffers.Binary;
using System.IO;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.Ipc;

public class WireProtocolTests
{
    private static readonly Logger _log = Logger.ForTag("WireProtocolTests");

    private static ProtoWireProtocol<Datagram> DatagramProtocol() =>
        new(_log, new BigEndianSizePrefixedWireProtocol(_log), Datagram.Parser);

    private static async Task<byte[]> FramesOf(params Datagram[] datagrams)
    {
        var stream = new MemoryStream();
        foreach (var datagram in datagrams)
        {
            await DatagramProtocol().WriteAsync(new StreamBytes(stream), datagram);
        }
        return stream.ToArray();
    }

    private static Datagram LaunchRequest(string requestId, string packageName)
    {
        var datagram = new Datagram { RequestId = requestId };
        IpcMethods.LaunchGame.Request.Set(datagram, new LaunchGameRequest { PackageName = packageName });
        return datagram;
    }

    [Fact]
    public async Task RequestPutInThroughItsIpcMethodComesBackOutOfTheFrame_EvenReadOneByteAtATime()
    {
        var sent = LaunchRequest("5", new string('x', 300));
        var bytes = await FramesOf(sent);

        // The size prefix is big-endian: a body over 255 bytes puts its high byte second to last.
        Assert.Equal(sent.CalculateSize(), BinaryPrimitives.ReadInt32BigEndian(bytes));
        Assert.Equal(4 + sent.CalculateSize(), bytes.Length);

        var received = await DatagramProtocol().ReadAsync(new ChunkedReader(bytes, 1));
        Assert.Equal("5", received.RequestId);
        Assert.Equal(IpcMethods.LaunchGame.Request.Get(sent), IpcMethods.LaunchGame.Request.Get(received));
    }

    [Theory]
    [InlineData(2)]  // inside the size prefix
    [InlineData(10)] // inside the body
    public async Task StreamEndingInsideAFrame_RaisesIpcException(int length)
    {
        var bytes = (await FramesOf(LaunchRequest("5", "com.example.game")))[..length];

        await Assert.ThrowsAsync<IpcException>(() => DatagramProtocol().ReadAsync(new ChunkedReader(bytes, 3)));
    }

    [Fact]
    public async Task FrameThatIsNotADatagram_IsReadAsNull_AndTheNextFrameStillArrives()
    {
        var garbage = new byte[] { 0, 0, 0, 1, 0xFF }; // wire type 7 does not exist
        var bytes = garbage.Concat(await FramesOf(LaunchRequest("6", "com.example.game"))).ToArray();
        var reader = new ChunkedReader(bytes, 64);

        Assert.Null(await DatagramProtocol().ReadAsync(reader));
        Assert.Equal("6", (await DatagramProtocol().ReadAsync(reader)).RequestId);
    }
}
