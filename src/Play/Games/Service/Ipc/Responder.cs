using Google.Hpe.Utils;

namespace Google.Play.Games.Service.Ipc;

/// <summary>
/// Answers one request received over IPC: the response goes back to the peer in a
/// <typeparamref name="TMessage"/> envelope marked as the response to that request.
/// </summary>
public sealed class Responder<TResponse, TMessage>
{
    private readonly Action<TResponse> _respond;

    public Responder(Action<TResponse> respond)
    {
        _respond = Require.NotNull(respond);
    }

    public void Respond(TResponse response)
    {
        _respond(Require.NotNull(response));
    }
}
