namespace Google.Play.Games.Ipc;

/// <summary>
/// One end of a named pipe that waits for its peer to connect and then carries bytes both ways.
/// </summary>
public interface INamedPipe : IDisposable
{
    /// <summary>The pipe's name, without the <c>\\.\pipe\</c> prefix.</summary>
    string PipeName { get; }

    bool IsDisposed { get; }

    /// <summary>Completes once the peer is connected; cancelling the token stops the wait.</summary>
    Task WaitForConnectionAsync(CancellationToken token);

    /// <summary>Returns the number of bytes read; zero means the peer closed its end.</summary>
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token);

    Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token);

    /// <summary>Drops the current peer, if any, so the pipe can be disposed or reused.</summary>
    void Disconnect();
}
