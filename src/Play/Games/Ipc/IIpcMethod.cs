namespace Google.Play.Games.Ipc;

/// <summary>
/// A method called over IPC: the accessors of its request and of its response in the message envelope.
/// </summary>
public interface IIpcMethod<TRequest, TResponse, TMessage>
{
    IRequestAccessor<TRequest, TMessage> RequestAccessor { get; }

    IResponseAccessor<TResponse, TMessage> ResponseAccessor { get; }
}
