using System.IO;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc;

/// <summary>
/// A message transport over one named pipe: it opens when the peer connects, and reports the
/// connection lost when the peer closes its end, a read or write fails, or it is disposed.
/// </summary>
public abstract class PipeConnection : IMessageTransport
{
    private readonly INamedPipe _pipe;
    private readonly Logger _log;
    private readonly object _mutex = new();
    private bool _connected;

    protected PipeConnection(INamedPipe pipe, string tag)
    {
        _pipe = Require.NotNull(pipe);
        _log = Logger.ForTag(Require.NotNull(tag));
    }

    public bool Connected
    {
        get
        {
            using (Lock.On(_mutex))
            {
                return _connected;
            }
        }
    }

    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    /// <summary>
    /// A timeout that passes before the peer connects ends the wait with an
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task OpenAsync(TimeSpan timeout = default)
    {
        using var timeoutSource = new CancellationTokenSource();
        if (timeout > TimeSpan.Zero)
        {
            timeoutSource.CancelAfter(timeout);
        }

        await _pipe.WaitForConnectionAsync(timeoutSource.Token).ConfigureAwait(false);
        _log.Info($"Pipe {_pipe.PipeName} connected.");
        SetConnected(true);
    }

    /// <summary>
    /// Returns zero, with no exception, once the connection is lost; the wire protocols read that
    /// as a closed connection.
    /// </summary>
    public async Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token)
    {
        if (!Connected)
        {
            return 0;
        }

        int bytesRead;
        try
        {
            bytesRead = await _pipe.ReadAsync(buffer, offset, length, token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            _log.Warn($"Read from pipe {_pipe.PipeName} failed: {e.Message}");
            bytesRead = 0;
        }

        if (bytesRead <= 0)
        {
            SetConnected(false);
        }

        return bytesRead;
    }

    public async Task WriteAsync(byte[] buffer, CancellationToken token)
    {
        if (!Connected)
        {
            throw new IpcException("connection is closed");
        }

        try
        {
            await _pipe.WriteAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            SetConnected(false);
            throw new IpcException($"connection is closed: {e.Message}", e);
        }
    }

    public void Dispose()
    {
        _pipe.Dispose();
        SetConnected(false);
    }

    /// <summary>
    /// Listeners hear each change once, outside the lock.
    /// </summary>
    private void SetConnected(bool connected)
    {
        using (Lock.On(_mutex))
        {
            if (_connected == connected)
            {
                return;
            }

            _connected = connected;
        }

        if (!connected)
        {
            _log.Info($"Pipe {_pipe.PipeName} disconnected.");
        }

        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(connected));
    }
}
