namespace Google.Play.Games.Ipc;

/// <summary>
/// Puts a request of type <typeparamref name="TRequest"/> into a message envelope of type
/// <typeparamref name="TMessage"/> and takes it back out.
/// </summary>
public interface IRequestAccessor<TRequest, TMessage>
{
    /// <summary>The number that identifies this kind of request in the envelope on the wire.</summary>
    int Type { get; }

    /// <summary>The request the envelope holds, or null when it holds another kind.</summary>
    TRequest Get(TMessage message);

    /// <summary>Puts <paramref name="request"/> into the envelope, in place of what it held.</summary>
    void Set(TMessage message, TRequest request);
}
