using Google.Play.Games.Ipc;

namespace Google.Play.Games.Service.Ipc;

/// <summary>
/// Registers request handlers on an IPC dispatcher and removes them all at once when disposed.
/// </summary>
public interface IIpcRequestHandlerManager<TMessage> : IDisposable
{
    /// <summary>Returns this manager, so registrations can be chained.</summary>
    IIpcRequestHandlerManager<TMessage> RegisterRequestHandler<TRequest, TResponse>(
        IIpcMethod<TRequest, TResponse, TMessage> method,
        Action<TRequest, Responder<TResponse, TMessage>> handler);
}
