using Google.Play.Games.Service.Ipc;

namespace Google.Play.Games.Ipc;

/// <summary>
/// Carries requests and responses in message envelopes of type <typeparamref name="TMessage"/>
/// over one connection to a peer process: sends requests and hands their responses back, and
/// passes the peer's requests to the handlers registered for their kind.
/// </summary>
public interface IIpcDispatcher<TMessage> : IDisposable
{
    /// <summary>
    /// Raised once when the connection to the peer is lost; the dispatcher sends and receives
    /// nothing afterwards. Not raised by <see cref="IDisposable.Dispose"/>.
    /// </summary>
    event EventHandler Invalidated;

    /// <summary>
    /// Starts talking to the peer once it has been started: requests made before are held until
    /// this is called.
    /// </summary>
    void StartHandshake();

    /// <summary>
    /// Sends <paramref name="request"/> and calls <paramref name="onResponse"/> with the peer's
    /// response when it arrives. The task's result says whether the request was written.
    /// </summary>
    Task<bool> Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TMessage> method,
        TRequest request, Action<TResponse> onResponse);

    /// <summary>
    /// Passes every request of <paramref name="method"/>'s kind from the peer to
    /// <paramref name="handler"/>, in place of any handler registered for that kind before, until
    /// the returned registration is disposed.
    /// </summary>
    IDisposable RegisterRequestHandler<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TMessage> method,
        Action<TRequest, Responder<TResponse, TMessage>> handler);
}
