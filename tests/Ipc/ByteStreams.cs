using System.IO;
using Google.Hpe.Service.Ipc;

namespace Google.Hpe.Service.Tests.Ipc;

/// <summary>Bytes read from an array at most a few at a time.</summary>
internal sealed class ChunkedReader : IAsyncByteReader
{
    private readonly byte[] _bytes;
    private readonly int _chunk;
    private int _position;

    public ChunkedReader(byte[] bytes, int chunk)
    {
        _bytes = bytes;
        _chunk = chunk;
    }

    public Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token)
    {
        var count = Math.Min(Math.Min(length, _chunk), _bytes.Length - _position);
        Array.Copy(_bytes, _position, buffer, offset, count);
        _position += count;
        return Task.FromResult(count);
    }
}

/// <summary>Reads and writes a stream, such as one end of a pipe.</summary>
internal sealed class StreamBytes : IAsyncByteReader, IAsyncByteWriter
{
    private readonly Stream _stream;

    public StreamBytes(Stream stream)
    {
        _stream = stream;
    }

    public Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token) =>
        _stream.ReadAsync(buffer, offset, length, token);

    public Task WriteAsync(byte[] buffer, CancellationToken token) => _stream.WriteAsync(buffer, 0, buffer.Length, token);
}
