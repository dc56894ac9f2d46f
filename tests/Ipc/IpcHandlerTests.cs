using System.IO.Pipes;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Ipc;
using Xunit;

namespace Google.Hpe.Service.Tests.Ipc;

public class IpcHandlerTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);
    private static readonly Logger _log = Logger.ForTag("IpcHandlerTests");

    /// <summary>Two handlers joined by a pair of anonymous pipes, as the service and its client process are.</summary>
    private static (IpcHandler<Datagram> Service, IpcHandler<Datagram> Client) Connected()
    {
        var serviceToClient = new AnonymousPipeServerStream(PipeDirection.Out);
        var clientFromService = new AnonymousPipeClientStream(PipeDirection.In, serviceToClient.ClientSafePipeHandle);
        var clientToService = new AnonymousPipeServerStream(PipeDirection.Out);
        var serviceFromClient = new AnonymousPipeClientStream(PipeDirection.In, clientToService.ClientSafePipeHandle);
        return (new IpcHandler<Datagram>(serviceFromClient, serviceToClient, Datagram.Parser, true),
            new IpcHandler<Datagram>(clientFromService, clientToService, Datagram.Parser, true));
    }

    [Fact]
    public async Task RequestOfAKindWithNoHandler_IsAnsweredWithTheUnknownMessageResponse()
    {
        var toHandler = new AnonymousPipeServerStream(PipeDirection.Out);
        var fromHandler = new AnonymousPipeServerStream(PipeDirection.In);
        using var handler = new IpcHandler<Datagram>(
            new AnonymousPipeClientStream(PipeDirection.In, toHandler.ClientSafePipeHandle),
            new AnonymousPipeClientStream(PipeDirection.Out, fromHandler.ClientSafePipeHandle),
            Datagram.Parser, true);
        var protocol = new ProtoWireProtocol<Datagram>(_log, new BigEndianSizePrefixedWireProtocol(_log), Datagram.Parser);
        // A handler that was registered and then released no longer takes its kind of request.
        var manager = new IpcRequestHandlerManager<Datagram>(handler)
            .RegisterRequestHandler(IpcMethods.LaunchGame,
                (LaunchGameRequest _, Responder<EmptyResponse, Datagram> responder) => responder.Respond(new EmptyResponse()));
        manager.Dispose();
        handler.StartHandshake();

        var request = new Datagram { RequestId = "7" };
        IpcMethods.LaunchGame.Request.Set(request, new LaunchGameRequest { PackageName = "com.example.game" });
        await protocol.WriteAsync(new StreamBytes(toHandler), request);
        var reply = await protocol.ReadAsync(new StreamBytes(fromHandler)).WaitAsync(_timeout);

        Assert.Equal("7", reply.ResponseTo);
        Assert.NotNull(new DatagramUtil.UnknownMessageResponseAccessor().Get(reply));
        Assert.Null(IpcMethods.LaunchGame.Response.Get(reply));
    }

    [Fact]
    public async Task PeerGoingAway_InvalidatesTheDispatcher_ButDisposingItDoesNot()
    {
        var (service, client) = Connected();
        var serviceInvalidated = new TaskCompletionSource();
        service.Invalidated += (_, _) => serviceInvalidated.TrySetResult();
        var clientInvalidated = false;
        client.Invalidated += (_, _) => clientInvalidated = true;
        service.StartHandshake();
        client.StartHandshake();

        client.Dispose();

        await serviceInvalidated.Task.WaitAsync(_timeout);
        Assert.False(clientInvalidated);
        Assert.False(await service.Request(IpcMethods.LaunchGame, new LaunchGameRequest(), _ => { }).WaitAsync(_timeout));
        service.Dispose();
    }
}
