using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Google.Play.Games.Service.Ipc;

/// <summary>
/// IPC dispatcher over a pair of pipe streams. Each message is a protobuf envelope of type
/// <typeparamref name="T"/>, framed behind a big-endian size prefix. An envelope carrying a
/// request has its <c>request_id</c> set and the request in its <c>request_body</c> oneof, whose
/// member's field number is the request's kind (the <see cref="IRequestAccessor{TRequest,TMessage}.Type"/>
/// of its accessor); an envelope carrying a response has <c>response_to</c> set to the id of the
/// request it answers. A request of a kind that no handler is registered for is answered with an
/// empty <c>unknown_message_response</c>.
/// </summary>
public sealed class IpcHandler<T> : IIpcDispatcher<T> where T : class, IMessage<T>, new()
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly PipeStream _inStream;
    private readonly PipeStream _outStream;
    private readonly bool _ownsStreams;
    private readonly IMessageWireProtocol<T> _protocol;
    private readonly StreamBytes _reader;
    private readonly StreamBytes _writer;

    private readonly FieldDescriptor _requestIdField;
    private readonly FieldDescriptor _responseToField;
    private readonly OneofDescriptor _requestBodyOneof;
    private readonly FieldDescriptor _unknownMessageResponseField;

    private readonly ConcurrentDictionary<int, Action<T>> _requestHandlers = new();
    private readonly ConcurrentDictionary<string, Action<T>> _pendingResponses = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly TaskCompletionSource _handshakeStarted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stopSource = new();

    private int _nextRequestId;
    private int _handshakeStartedFlag;
    private int _invalidatedFlag;
    private volatile bool _disposed;

    /// <param name="inStream">The stream the peer's messages are read from.</param>
    /// <param name="outStream">The stream this side's messages are written to.</param>
    /// <param name="parser">Parses the envelopes read from <paramref name="inStream"/>.</param>
    /// <param name="ownsStreams">Whether disposing the handler disposes both streams.</param>
    public IpcHandler(PipeStream inStream, PipeStream outStream, MessageParser<T> parser, bool ownsStreams)
    {
        _inStream = Require.NotNull(inStream);
        _outStream = Require.NotNull(outStream);
        _ownsStreams = ownsStreams;
        _protocol = new ProtoWireProtocol<T>(_log, new BigEndianSizePrefixedWireProtocol(_log), Require.NotNull(parser));
        _reader = new StreamBytes(inStream);
        _writer = new StreamBytes(outStream);

        var descriptor = new T().Descriptor;
        _requestIdField = FindField(descriptor, "request_id");
        _responseToField = FindField(descriptor, "response_to");
        _unknownMessageResponseField = FindField(descriptor, "unknown_message_response");
        _requestBodyOneof = descriptor.Oneofs.FirstOrDefault(o => o.Name == "request_body")
            ?? throw new ArgumentException($"{descriptor.Name} has no request_body oneof");
    }

    public event EventHandler? Invalidated;

    public void StartHandshake()
    {
        if (Interlocked.Exchange(ref _handshakeStartedFlag, 1) != 0)
        {
            return;
        }

        _log.Info($"Starting IPC with the peer.");
        _handshakeStarted.TrySetResult();
        Task.Run(ReceiveAsync);
    }

    public async Task<bool> Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, T> method,
        TRequest request, Action<TResponse> onResponse)
    {
        Require.NotNull(method);
        Require.NotNull(onResponse);

        var requestId = Interlocked.Increment(ref _nextRequestId).ToString(CultureInfo.InvariantCulture);
        var message = new T();
        _requestIdField.Accessor.SetValue(message, requestId);
        method.RequestAccessor.Set(message, request);

        _pendingResponses[requestId] = reply =>
        {
            var response = method.ResponseAccessor.Get(reply);
            if (response == null)
            {
                _log.Warn($"Request {requestId} ({typeof(TRequest).Name}) was not answered with a {typeof(TResponse).Name}.");
                return;
            }

            onResponse(response);
        };

        if (!await SendAsync(message).ConfigureAwait(false))
        {
            _pendingResponses.TryRemove(requestId, out _);
            return false;
        }

        return true;
    }

    public IDisposable RegisterRequestHandler<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, T> method,
        Action<TRequest, Responder<TResponse, T>> handler)
    {
        Require.NotNull(method);
        Require.NotNull(handler);

        var type = method.RequestAccessor.Type;
        Action<T> receive = message =>
        {
            var requestId = (string)_requestIdField.Accessor.GetValue(message);
            handler(method.RequestAccessor.Get(message),
                new Responder<TResponse, T>(response => Respond(requestId, method.ResponseAccessor, response)));
        };
        _requestHandlers[type] = receive;

        // Only this registration is removed; a later one for the same kind stays.
        return new Registration(() =>
            _requestHandlers.TryRemove(new KeyValuePair<int, Action<T>>(type, receive)));
    }

    public void Dispose()
    {
        _disposed = true;
        Invalidate();
        if (_ownsStreams)
        {
            _inStream.Dispose();
            _outStream.Dispose();
        }
    }

    private async Task ReceiveAsync()
    {
        while (!_stopSource.IsCancellationRequested)
        {
            T? message;
            try
            {
                message = await _protocol.ReadAsync(_reader, _stopSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (!_disposed)
                {
                    _log.Warn($"IPC read ended: {e.Message}");
                }
                break;
            }

            // A frame that did not parse is skipped.
            if (message != null)
            {
                Dispatch(message);
            }
        }

        Invalidate();
    }

    private void Dispatch(T message)
    {
        var responseTo = (string)_responseToField.Accessor.GetValue(message);
        if (responseTo.Length > 0)
        {
            if (_pendingResponses.TryRemove(responseTo, out var onReply))
            {
                Run(onReply, message, $"response to {responseTo}");
            }
            else
            {
                _log.Warn($"Ignoring response to unknown request {responseTo}.");
            }
            return;
        }

        var requestId = (string)_requestIdField.Accessor.GetValue(message);
        if (requestId.Length == 0)
        {
            _log.Warn($"Ignoring message with neither request id nor response-to.");
            return;
        }

        var type = _requestBodyOneof.Accessor.GetCaseFieldDescriptor(message)?.FieldNumber ?? 0;
        if (_requestHandlers.TryGetValue(type, out var receive))
        {
            Run(receive, message, $"request {requestId} of type {type}");
            return;
        }

        _log.Warn($"No handler for request {requestId} of type {type}; answering it as unknown.");
        var reply = new T();
        _responseToField.Accessor.SetValue(reply, requestId);
        _unknownMessageResponseField.Accessor.SetValue(reply,
            _unknownMessageResponseField.MessageType.Parser.ParseFrom(ByteString.Empty));
        _ = SendAsync(reply);
    }

    private static void Run(Action<T> action, T message, string description)
    {
        try
        {
            action(message);
        }
        catch (Exception e)
        {
            _log.Error($"Error while handling {description}: {e}");
        }
    }

    private void Respond<TResponse>(string requestId, IResponseAccessor<TResponse, T> accessor, TResponse response)
    {
        var reply = new T();
        _responseToField.Accessor.SetValue(reply, requestId);
        accessor.Set(reply, response);
        _ = SendAsync(reply);
    }

    /// <summary>
    /// Waits for the handshake to start, then writes one message at a time. A failed write
    /// invalidates the dispatcher; the result says whether the message was written.
    /// </summary>
    private async Task<bool> SendAsync(T message)
    {
        await _handshakeStarted.Task.ConfigureAwait(false);
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_stopSource.IsCancellationRequested)
            {
                return false;
            }

            await _protocol.WriteAsync(_writer, message, _stopSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            if (!_disposed)
            {
                _log.Warn($"IPC write failed: {e.Message}");
            }
            Invalidate();
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Runs once: stops reading and writing, drops the pending responses and, unless the handler
    /// is being disposed, raises <see cref="Invalidated"/>.
    /// </summary>
    private void Invalidate()
    {
        if (Interlocked.Exchange(ref _invalidatedFlag, 1) != 0)
        {
            return;
        }

        _stopSource.Cancel();
        _handshakeStarted.TrySetResult();
        _pendingResponses.Clear();
        if (!_disposed)
        {
            Invalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    private static FieldDescriptor FindField(MessageDescriptor descriptor, string name) =>
        descriptor.FindFieldByName(name) ?? throw new ArgumentException($"{descriptor.Name} has no {name} field");

    /// <summary>
    /// Reads and writes a pipe stream for the wire protocol.
    /// </summary>
    private sealed class StreamBytes : IAsyncByteReader, IAsyncByteWriter
    {
        private readonly Stream _stream;

        public StreamBytes(Stream stream)
        {
            _stream = stream;
        }

        public Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token) =>
            _stream.ReadAsync(buffer, offset, length, token);

        public Task WriteAsync(byte[] buffer, CancellationToken token) =>
            _stream.WriteAsync(buffer, 0, buffer.Length, token);
    }

    private sealed class Registration : IDisposable
    {
        private Action? _remove;

        public Registration(Action remove)
        {
            _remove = remove;
        }

        public void Dispose() => Interlocked.Exchange(ref _remove, null)?.Invoke();
    }
}
