using System.IO.Pipes;

namespace Google.Play.Games.Ipc;

/// <summary>
/// A named pipe over a .NET pipe stream: a server end waits for a client to connect, a client end
/// connects to a server that already exists.
/// </summary>
internal sealed class NamedPipe : IByteNamedPipe, IMessageNamedPipe
{
    private readonly PipeStream _stream;

    private NamedPipe(string pipeName, PipeStream stream)
    {
        PipeName = pipeName;
        _stream = stream;
    }

    internal static NamedPipe Server(string pipeName, NamedPipeServerStream stream) => new(pipeName, stream);

    internal static NamedPipe Client(string pipeName, NamedPipeClientStream stream) => new(pipeName, stream);

    public string PipeName { get; }

    public bool IsDisposed { get; private set; }

    public Task WaitForConnectionAsync(CancellationToken token) => _stream switch
    {
        NamedPipeServerStream server => server.WaitForConnectionAsync(token),
        NamedPipeClientStream client => client.ConnectAsync(Timeout.Infinite, token),
        _ => throw new InvalidOperationException($"Unsupported pipe stream {_stream.GetType().Name}"),
    };

    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        _stream.ReadAsync(buffer, offset, count, token);

    public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        _stream.WriteAsync(buffer, offset, count, token);

    public void Disconnect()
    {
        // Only a connected server end has a peer to drop; a client end drops it by closing.
        if (_stream is NamedPipeServerStream { IsConnected: true } server)
        {
            server.Disconnect();
        }
    }

    public void Dispose()
    {
        IsDisposed = true;
        _stream.Dispose();
    }
}
