namespace Google.Play.Games.Ipc;

/// <summary>
/// Puts a response of type <typeparamref name="TResponse"/> into a message envelope of type
/// <typeparamref name="TMessage"/> and takes it back out.
/// </summary>
public interface IResponseAccessor<TResponse, TMessage>
{
    /// <summary>The response the envelope holds, or null when it holds another kind.</summary>
    TResponse Get(TMessage message);

    /// <summary>Puts <paramref name="response"/> into the envelope, in place of what it held.</summary>
    void Set(TMessage message, TResponse response);
}
