using System.IO.Pipes;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;

namespace Google.Play.Games.Service.Ipc;

/// <summary>
/// Play Games Service IPC dispatcher.
/// </summary>
public sealed class IpcDispatcherService : IIpcDispatcherService<Datagram>
{
    /// <inheritdoc />
    public IIpcDispatcher<Datagram> GetIpcDispatcher(PipeStream inStream, PipeStream outStream)
    {
        // Each call builds a new handler over the given pair: messages are read from inStream and
        // written to outStream, and Datagram.Parser lets incoming bytes be parsed as the shared
        // Datagram envelope.
        return new IpcHandler<Datagram>(inStream, outStream, Datagram.Parser, true);
    }
}

/// <summary>
/// Implementation of <see cref="IIpcMethod{TRequest, TResponse, TMessage}"/>.
///
/// Provides access to the request and response objects for the service, wrapping each message
/// into a <see cref="Datagram"/>.
/// </summary>
/// <typeparam name="TRequest">The message type of incoming requests.</typeparam>
/// <typeparam name="TResponse">The message type of outgoing responses.</typeparam>
public sealed class IpcMethod<TRequest, TResponse> :
    IIpcMethod<TRequest, TResponse, Datagram>
{

    /// <inheritdoc />
    public IRequestAccessor<TRequest, Datagram> RequestAccessor => Request;

    /// <inheritdoc />
    public IResponseAccessor<TResponse, Datagram> ResponseAccessor => Response;

    /// <summary>
    /// A method is described only by its two accessors, which place the request and response inside
    /// a Datagram and take them back out.
    /// </summary>
    public IpcMethod(
        DatagramUtil.RequestAccessor<TRequest> requestAccessor,
        DatagramUtil.ResponseAccessor<TResponse> responseAccessor)
    {
        Request = requestAccessor;
        Response = responseAccessor;
    }

    /// <summary>
    /// Kept as the concrete accessor types so callers can use them directly, while the interface
    /// members above expose the same instances.
    /// </summary>
    public DatagramUtil.RequestAccessor<TRequest> Request { get; }
    public DatagramUtil.ResponseAccessor<TResponse> Response { get; }
}
