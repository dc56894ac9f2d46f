using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.Protos;

public class DatagramTests
{
    [Fact]
    public void RequestPutInThroughItsAccessorComesBackOutOfTheParsedBytes()
    {
        var accessor = new DatagramUtil.LaunchGameRequestAccessor();
        var request = new LaunchGameRequest { PackageName = "com.example.game" };
        var datagram = new Datagram { RequestId = "1" };
        accessor.Set(datagram, request);

        var parsed = Datagram.Parser.ParseFrom(datagram.ToByteArray());

        Assert.Equal((int)Datagram.RequestBodyOneofCase.LaunchGameRequest, accessor.Type);
        Assert.Equal(accessor.OneofCase, parsed.RequestBodyCase);
        Assert.Equal(request, accessor.Get(parsed));
        Assert.Null(new DatagramUtil.LaunchGamePcsRequestAccessor().Get(parsed));
    }

    [Fact]
    public void UnknownMessageIsReadAsNoRequestAndAnsweredWithTheUnknownMessageResponse()
    {
        // A request of a kind this side doesn't know: a field number beyond the schema's.
        var unknown = new Datagram { RequestId = "7" }.ToByteArray()
            .Concat(new byte[] { 0xFA, 0x3F, 0x00 }).ToArray(); // field 1023, length-delimited, empty
        var received = Datagram.Parser.ParseFrom(unknown);
        Assert.Equal(Datagram.RequestBodyOneofCase.None, received.RequestBodyCase);

        var responseAccessor = new DatagramUtil.UnknownMessageResponseAccessor();
        var answer = new Datagram { ResponseTo = received.RequestId };
        responseAccessor.Set(answer, new UnknownMessageResponse());

        var parsed = Datagram.Parser.ParseFrom(answer.ToByteArray());
        Assert.NotNull(responseAccessor.Get(parsed));
        Assert.Null(new DatagramUtil.EmptyResponseAccessor().Get(parsed));
        Assert.Equal("7", parsed.ResponseTo);
    }
}
