/*
 * Serves integrity-token requests from local clients over connections that a comm controller
 * supplies. Each connection the controller reports gets a background loop that reads one request
 * at a time. Each request is a framed binary message: a 2-byte magic value, a 4-byte length, then
 * a payload. The loop asks the signals IPC module to collect signals for the request's nonce under
 * a flag-controlled timeout, then writes back either a framed token or a framed error. A Phenotype
 * flag picks, per request, between a fixed-size v1 reader and a v2 reader that also accepts a
 * protobuf payload. Listening starts when the eager service starts, and the controller is
 * unsubscribed and disposed on module shutdown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Shared.V1;
using Google.Hpe.Signals.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Security.DroidGuard;

/// <inheritdoc cref="IDroidGuardModule"/>
public sealed class DroidGuardModule
    : Module<EmulatorCompatible>, IDroidGuardModuleTestInterface, IDroidGuardModule, IEagerService<EmulatorCompatible>
{
    /// <summary>
    /// Size of every receive buffer in this class, and the largest payload length the v2 reader
    /// accepts.
    /// </summary>
    private const int BufferSize = 512;
    private readonly IRecorderLogger _recorderLogger;
    private readonly ISignalsIpcModule _signalsIpcModule;
    private readonly IPhenotypeModule _phenotypeModule;
    private readonly IDroidGuardCommController _droidGuardCommController;
    private readonly IAndroidUsersModule _androidUsersModule;
    /// <summary>
    /// All three headers share one layout: a 2-byte magic value at offset 0 and a 4-byte payload
    /// length at offset 2, 6 bytes in all. BitConverter writes and reads them in the platform's
    /// byte order.
    /// </summary>
    private const int DroidGuardRequestHeaderLen = 6; // bytes
    private const int DroidGuardResponseHeaderLen = 6; // bytes
    private const int DroidGuardErrorHeaderLen = 6; // bytes
    /// <summary>
    /// The request, response and error headers each begin with a different magic value, so a reader
    /// can tell the frames apart.
    /// </summary>
    private const ushort DroidGuardRequestHeaderMagicConstant = 0xBA71;
    private const ushort DroidGuardResponseHeaderMagicConstant = 0x5742;
    private const ushort DroidGuardErrorHeaderMagicConstant = 0x5743;

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Raised after each connection's handling finishes. It is reachable only through the test
    /// interface below.
    /// </summary>
    private event EventHandler DroidGuardRequestReceived;

    event EventHandler IDroidGuardModuleTestInterface.DroidGuardRequestReceivedForTest
    {
        add => DroidGuardRequestReceived += value;
        remove => DroidGuardRequestReceived -= value;
    }

    /// <summary>
    /// Construct a new instance
    /// </summary>
    /// <param name="recorderModule"> Recorder module instance. Must not be null.</param>
    /// <param name="phenotypeModule"> PhenotypeModule to create Phenotype clients and load configs from. </param>
    /// <param name="droidGuardCommController"> DroidGuardCommController to accept connections from clients. </param>
    /// <param name="androidUsersModule"> AndroidUsersModule to look up accounts from user IDs. </param>
    /// <param name="signalsIpcModule"> SignalsIpcModule to generate and return a DroidGuard response from. </param>
    public DroidGuardModule(
        IRecorderModule recorderModule, IPhenotypeModule phenotypeModule,
        IDroidGuardCommController droidGuardCommController, IAndroidUsersModule androidUsersModule,
        ISignalsIpcModule signalsIpcModule = null)
    {
        // Only the recorder's global logger is kept. The recorder module itself is not stored.
        _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
        _phenotypeModule = Require.NotNull(phenotypeModule);
        _droidGuardCommController = Require.NotNull(droidGuardCommController);
        _androidUsersModule = Require.NotNull(androidUsersModule);
        // May be null. Both request paths then answer every parsed request with
        // UnsupportedPlatform instead of collecting signals.
        _signalsIpcModule = signalsIpcModule;

        // Subscribing in the constructor means connections are reported here as soon as the
        // controller starts listening.
        droidGuardCommController.ClientConnected += HandleDroidGuardConnection;
        // On shutdown the handler is detached before the controller is disposed, so no new
        // connection reaches a module that is shutting down.
        ModuleShutdownToken.Register(() =>
        {
            droidGuardCommController.ClientConnected -= HandleDroidGuardConnection;
            droidGuardCommController.Dispose();
        });
    }

    /// <summary>
    /// Read from the flags controller each time a request is handled, so a changed flag applies to
    /// the next request.
    /// </summary>
    private static TimeSpan SignalCollectionTimeout(IPhenotypeFlagsController flagsController) =>
        TimeSpan.FromMilliseconds(flagsController.Flags.SignalsFeature.DroidguardTimeoutMs);

    void IEagerService<EmulatorCompatible>.Start()
    {
        StartListeningForConnections();
    }

    /// <inheritdoc cref="StartListeningForConnections" />
    public void StartListeningForConnections()
    {
        // The module's shutdown token is passed on so the controller can stop listening when the
        // module shuts down.
        _droidGuardCommController.StartListening(ModuleShutdownToken);
    }

    private void HandleDroidGuardConnection(object sender, DroidGuardConnectionArgs args)
    {
        // The task is discarded so the controller's event callback returns at once, while the
        // connection is served in the background.
        _ = HandleDroidGuardConnectionAsync(args);
    }

    private async Task HandleDroidGuardConnectionAsync(DroidGuardConnectionArgs args)
    {
        // The per-connection loop runs with the flags controller, and its cancellation token is
        // the one WhenActive hands to the callback.
        await WhenActive(_phenotypeModule.FlagsController).AsyncCall((flagsController, ct) =>
            WaitForDroidGuardRequestAsync(flagsController, args.Connection, ct));
        // Fires only after the awaited call returns, that is after this connection's handling has
        // ended.
        DroidGuardRequestReceived?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc cref="IDroidGuardModule.WaitForDroidGuardRequestAsync" />
    public Task WaitForDroidGuardRequestAsync(
        IPhenotypeFlagsController flagsController, IDroidGuardCommController.IDroidGuardConnection connection,
        CancellationToken ct)
    {
        // Moves the loop onto the thread pool. If ct is already cancelled when Task.Run is called,
        // the delegate never starts and the returned task is cancelled.
        return Task.Run(
            async () => await HandleDroidGuardRequestOnConnectionAsync(flagsController, connection, ct), ct);

        async Task HandleDroidGuardRequestOnConnectionAsync(
            IPhenotypeFlagsController flagsController, IDroidGuardCommController.IDroidGuardConnection connection,
            CancellationToken ct)
        {
            // Process requests over a connection until the client disconnects.
            while (!ct.IsCancellationRequested)
            {
                // A false result means the connection should end: the client went away, or the v2
                // path threw, or a response or error could not be written. The loop closes the
                // connection itself before leaving.
                bool clientDisconnected =
                    !await TryReceiveAndProcessDroidGuardRequestAsync(flagsController, connection, ct);
                if (clientDisconnected)
                {
                    connection.Close();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The flag is read on every request, so one connection can switch between v1 and v2 handling
    /// between requests. In the v2 branch, any DroidGuardException ends the connection, and a
    /// normal return keeps it open.
    /// </summary>
    private async Task<bool> TryReceiveAndProcessDroidGuardRequestAsync(
        IPhenotypeFlagsController flagsController, IDroidGuardCommController.IDroidGuardConnection connection,
        CancellationToken ct)
    {
        if (flagsController.Flags.SignalsFeature.EnableDroidguardV2Request)
        {
            try
            {
                await ReceiveAndProcessDroidGuardRequestV2Async(flagsController, connection, ct);
                return true;
            }
            catch (DroidGuardException)
            {
                return false;
            }
        }

        // The v1 path returns its own keep-open result instead of throwing.
        return await TryReceiveAndProcessDroidGuardRequestV1Async(flagsController, connection, ct);
    }

    /// <summary>
    /// Returns true to keep the connection open, including after a bad request whose error reply
    /// was sent. It returns false when the module is cancelled, the client has disconnected, or a
    /// write failed.
    /// </summary>
    private async Task<bool> TryReceiveAndProcessDroidGuardRequestV1Async(
        IPhenotypeFlagsController flagsController, IDroidGuardCommController.IDroidGuardConnection connection,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            _log.Debug($"Ignoring request; module is disposed.");
            return false;
        }

        _log.Debug($"Handling request on connection {connection.Id}.");
        var timer = Stopwatch.StartNew();

        // The first few bytes should let the client know how long the request is
        byte[] buffer = new byte[BufferSize];
        // The whole request must arrive in this single read of up to 512 bytes. A read of 0 bytes
        // means the peer closed the connection.
        int bytesRead = await connection.ReceiveAsync(buffer, 0, BufferSize);
        if (bytesRead == 0)
        {
            _log.Debug($"Client disconnected ({connection.Id}).");
            return false; // client has disconnected
        }

        // Only one shape is accepted here: a 6-byte header plus a 10-byte payload, 16 bytes in
        // all. Any other count gets a BadRequest reply, and the connection stays open if that
        // reply is sent.
        if (bytesRead != DroidGuardRequestHeaderLen + 10)
        {
            _log.Warn($"Bad read length ({connection.Id}): {bytesRead}");
            return await SendErrorMessageAsync(connection, SignalsError.BadRequest, ct);
        }

        // Null means one of the header, length or version checks failed. On success the value is
        // the 64-bit nonce as a decimal string.
        string nonce = TryParseDroidGuardRequest(buffer, bytesRead);
        if (nonce == null)
        {
            _log.Warn($"Could not parse client request ({connection.Id}).");
            return await SendErrorMessageAsync(connection, SignalsError.BadRequest, ct);
        }

        _log.Debug($"Received request {nonce} ({connection.Id}) in {timer.ElapsedMilliseconds} ms.");

        if (_signalsIpcModule == null)
        {
            _log.Debug($"Not supported on this platform ({connection.Id}).");
            return await SendErrorMessageAsync(
                connection, SignalsError.UnsupportedPlatform, ct);
        }

        try
        {
            // If this takes too long, send back an error.
            var resultOrError = await RunTaskOrTimeOutAsync(SignalCollectionTimeout(flagsController), ct,
                cancellationToken => HandleDroidGuardRequestAsync(nonce, cancellationToken: cancellationToken),
                () =>
                {
                    _log.Debug(
                        $"Timed out handling request ({connection.Id})", $"in {timer.ElapsedMilliseconds} ms.");
                    return new DroidGuardResultOrError(
                        SignalsError.TimedOut, "Handling request timed out");
                });

            bool success;
            if (resultOrError.Ok)
            {
                _log.Debug($"Returning successful response for {nonce} ({connection.Id}).");
                success = await ConstructDroidGuardResponseAndSendAsync(connection, resultOrError.Result, ct);
            }
            else
            {
                _log.Debug(
                    $"Returning an error ({connection.Id}):", $"{resultOrError.Error} ({resultOrError.Message})");
                success = await SendErrorMessageAsync(connection, resultOrError.Error, ct, resultOrError.Message);
            }

            _log.Debug($"Completed request {nonce} in {timer.ElapsedMilliseconds} ms");
            // Recorded for successful and failed responses alike. User id 0 is recorded, because
            // v1 requests carry no user.
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.TotalScorecardExecutionLatency, timer.ElapsedTicks * 100L,
                CreateRecordDetails(nonce, 0));

            return success;
        }
        catch (OperationCanceledException)
        {
            // Module disposed
            _log.Debug($"Module disposed while handling request ({connection.Id}).");
            await SendErrorMessageAsync(connection, SignalsError.TimedOut, ct, "Shut down while handling request");
            return false;
        }
    }

    /// <summary>
    /// Reads the header first, then exactly the declared payload length into the same buffer, so
    /// the payload overwrites the header at offset 0. An early disconnect during the header throws
    /// a plain DroidGuardException. Every other failure throws DroidGuardRequestParsingException.
    /// </summary>
    private static async Task<DroidGuardRequest> ReceiveDroidGuardRequestAsync(
        IDroidGuardCommController.IDroidGuardConnection connection)
    {
        // The first 6 bytes should let the client know how long the request is.
        byte[] buffer = new byte[BufferSize];
        if (await connection.ReceiveAsync(buffer, 0, DroidGuardRequestHeaderLen) < DroidGuardRequestHeaderLen)
        {
            _log.Debug($"Client disconnected waiting for initial bytes ({connection.Id}).");
            throw new DroidGuardException("client disconnected early");
        }

        // The magic value is checked before the length, so a frame of another kind is rejected
        // without reading its payload.
        ushort constant = BitConverter.ToUInt16(buffer, 0);
        if (constant != DroidGuardRequestHeaderMagicConstant)
        {
            _log.Debug($"Wrong constant: Expected {DroidGuardRequestHeaderMagicConstant} but got {constant}.");
            throw new DroidGuardRequestParsingException("unexpected message");
        }

        // The length must be at least 2, so the version field exists, and at most BufferSize, so
        // the payload fits the buffer.
        int payloadLength = BitConverter.ToInt32(buffer, 2);
        if (payloadLength is < 2 or > BufferSize)
        {
            _log.Debug($"Invalid payload length {payloadLength}.");
            throw new DroidGuardRequestParsingException("invalid length");
        }

        /* Read the entire payload. */
        if (await connection.ReceiveAsync(buffer, 0, payloadLength) < payloadLength)
        {
            _log.Debug($"Client disconnected waiting for payload ({connection.Id}).");
            throw new DroidGuardRequestParsingException("client disconnected");
        }

        /* The version indicates whether it is a v1 or v2 request */
        ushort version = BitConverter.ToUInt16(buffer, 0);
        switch (version)
        {
            // v1 request
            case 1:
                // A v1 payload is a 2-byte version followed by an 8-byte nonce, so it must be
                // exactly 10 bytes.
                if (payloadLength != 10)
                {
                    _log.Debug($"Invalid payload length {payloadLength}.");
                    throw new DroidGuardRequestParsingException("bad payload length");
                }

                return new DroidGuardRequest(BitConverter.ToUInt64(buffer, 2));

            // v2 request
            case 2:
                try
                {
                    // The protobuf message spans the bytes after the version, so for payloadLength
                    // 50 it is bytes 2 to 49. Any parse exception is wrapped so the caller can
                    // reply with BadRequest.
                    return new DroidGuardRequest(BattlestarHostIntegrityRequest.Parser.ParseFrom(
                        buffer, 2, payloadLength - 2));
                }
                catch (Exception e)
                {
                    _log.Debug($"Failed to parse request: {e}");
                    throw new DroidGuardRequestParsingException("parsing failed", e);
                }

            // Unrecognized version
            default:
                _log.Debug($"Unsupported version {version}.");
                throw new DroidGuardRequestParsingException("unsupported version");
        }
    }

    /// <summary>
    /// Ends normally only when a request was answered and the connection should stay open,
    /// including the UnsupportedPlatform reply. Every other outcome throws DroidGuardException, and
    /// the caller turns that into closing the connection.
    /// </summary>
    private async Task ReceiveAndProcessDroidGuardRequestV2Async(
        IPhenotypeFlagsController flagsController, IDroidGuardCommController.IDroidGuardConnection connection,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            _log.Debug($"Ignoring request; module is disposed.");
            throw new DroidGuardException("module is disposed");
        }

        _log.Debug($"Handling request on connection {connection.Id}.");
        var timer = Stopwatch.StartNew();

        // Try and receive a v2 request.
        DroidGuardRequest request;
        try
        {
            // A plain DroidGuardException from an early disconnect is not caught here. It passes
            // straight to the caller without any reply.
            request = await ReceiveDroidGuardRequestAsync(connection);
        }
        catch (DroidGuardRequestParsingException e)
        {
            // The reply's message is the parsing exception's short reason, such as "invalid
            // length". If the reply cannot be sent, SendErrorMessageV2Async throws first, and the
            // rethrow below is not reached.
            await SendErrorMessageV2Async(connection, SignalsError.BadRequest, ct, e.Message);
            throw new DroidGuardException("bad request", e);
        }

        _log.Debug($"Received request {request.Nonce} ({connection.Id}) in {timer.ElapsedMilliseconds} ms.");
        if (_signalsIpcModule == null)
        {
            _log.Debug($"Not supported on this platform ({connection.Id}).");
            await SendErrorMessageV2Async(connection, SignalsError.UnsupportedPlatform, ct);
            return;
        }

        try
        {
            // If this takes too long, send back an error.
            var resultOrError = await RunTaskOrTimeOutAsync(SignalCollectionTimeout(flagsController), ct,
                cancellationToken => HandleDroidGuardRequestAsync(
                    request.Nonce, request.UserId, cancellationToken),
                () =>
                {
                    _log.Debug(
                        $"Timed out handling request ({connection.Id})", $"in {timer.ElapsedMilliseconds} ms.");
                    return new DroidGuardResultOrError(
                        SignalsError.TimedOut, "Handling request timed out");
                });

            bool success;
            if (resultOrError.Ok)
            {
                _log.Debug($"Returning successful response for {request.Nonce} ({connection.Id}).");
                success = await ConstructDroidGuardResponseAndSendAsync(connection, resultOrError.Result, ct);
            }
            else
            {
                _log.Debug(
                    $"Returning an error ({connection.Id}):", $"{resultOrError.Error} ({resultOrError.Message})");
                // Errors from collection go out through SendErrorMessageAsync, which reports
                // failure by returning false. The check after logging turns that false into an
                // exception.
                success = await SendErrorMessageAsync(connection, resultOrError.Error, ct, resultOrError.Message);
            }

            _log.Debug($"Completed request {request.Nonce} in {timer.ElapsedMilliseconds} ms");
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.TotalScorecardExecutionLatency, timer.ElapsedTicks * 100L,
                CreateRecordDetails(request.Nonce, request.UserId));
            // Throwing is how this path asks the caller to close the connection after a failed
            // write.
            if (!success)
            {
                throw new DroidGuardException("response write failed");
            }
        }
        catch (OperationCanceledException e)
        {
            // Module disposed
            _log.Debug($"Module disposed while handling request ({connection.Id}).");
            await SendErrorMessageAsync(connection, SignalsError.TimedOut, ct, "Shut down while handling request");
            throw new DroidGuardException("module disposed", e);
        }
    }

    /// <summary>
    /// The supplied task receives a linked token, so it stops both when the caller cancels and when
    /// the timeout hits. The timeout wait itself uses the caller's token.
    /// </summary>
    private static async Task<T> RunTaskOrTimeOutAsync<T>(
        TimeSpan timeout, CancellationToken cancellationToken, Func<CancellationToken, Task<T>> taskSupplier,
        Func<T> onTimeout)
    {
        // The linked source is disposed when the method returns, after either awaiting the task or
        // cancelling it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var task = taskSupplier(cts.Token);
        // CompletesWithinAsync returns false on timeout. When the caller's token is cancelled it
        // throws OperationCanceledException instead, which the request handlers treat as module
        // shutdown.
        if (await task.CompletesWithinAsync(timeout, cancellationToken))
        {
            return await task;
        }

        // The timed-out task is cancelled but not awaited. Only onTimeout's value is returned.
        cts.Cancel();
        return onTimeout();
    }

    /// <summary> Handle an individual DroidGuard request. </summary>
    /// <param name="nonce">The nonce to use for the request.</param>
    /// <param name="userId">The android user.</param>
    /// <returns>
    ///     A <see cref="DroidGuardResultOrError"/> containing the response to return
    ///     when <see cref="DroidGuardResultOrError.Ok"/> is true, or an error details when
    ///     it is false.
    /// </returns>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> representing caller cancellation.</param>
    public async Task<DroidGuardResultOrError> HandleDroidGuardRequestAsync(
        string nonce, int userId = 0, CancellationToken cancellationToken = default)
    {
        // Call FFI.
        SignalsContext context = CreateSignalsContext(userId);
        SignalCollectionResult result = await _signalsIpcModule.CollectSignalsAsync(
            nonce, RequestType.Droidguard, context, cancellationToken);

        // Return result.
        return CreateDroidGuardResultOrError(result);
    }

    private SignalsContext CreateSignalsContext(int userId)
    {
        // Takes the first Android user whose id matches userId. Users with no id are skipped, and
        // the email is null when there is no match.
        string email = _androidUsersModule
            .ObservableAndroidUsersState
            .GetCurrentState()
            .AndroidUsers.Values
            .FirstOrDefault(u => u.UserId is { } && u.UserId.Id == userId)
            ?.Email;
        // An empty email is treated the same as no account, so the context never carries an empty
        // string.
        if (string.IsNullOrEmpty(email))
        {
            _log.Info($"userId {userId} not associated with an account");
            email = null;
        }

        return new SignalsContext(email, userId);
    }

    // Try to parse the given buffer of the given length as a valid nonce request.
    // Returns nonce as a string on success, null if any validation fails.
    private static string TryParseDroidGuardRequest(byte[] buffer, int bytesRead)
    {
        if (bytesRead < DroidGuardRequestHeaderLen)
        {
            _log.Debug($"Expected minimum of {DroidGuardRequestHeaderLen} bytes but got", 
                $"minimum of {bytesRead} bytes.");
            return null;
        }

        ushort constant = BitConverter.ToUInt16(buffer, 0);
        if (constant != DroidGuardRequestHeaderMagicConstant)
        {
            _log.Debug(
                $"Wrong constant: Expected {DroidGuardRequestHeaderMagicConstant} but got {constant}.");
            return null;
        }

        int payloadLength = BitConverter.ToInt32(buffer, 2);
        // The declared length must match what was actually read. With a 16-byte read this allows
        // only length 10, which the next check also requires.
        if (bytesRead != payloadLength + DroidGuardRequestHeaderLen)
        {
            _log.Debug($"Bad request: Expected {payloadLength + DroidGuardRequestHeaderLen}",
                $"bytes but got {bytesRead}.");
            return null;
        }

        if (payloadLength != 10)
        {
            _log.Debug($"Payload is wrong size, expected {10} but got {payloadLength}.");
            return null;
        }

        ushort version = BitConverter.ToUInt16(buffer, DroidGuardRequestHeaderLen);
        if (version != 1)
        {
            _log.Debug($"Bad request version: Got {version}.");
            return null;
        }

        return BitConverter.ToUInt64(buffer, DroidGuardRequestHeaderLen + 2).ToString();
    }

    // Construct a DroidGuardResponse. The response is sent to the given DroidGuardConnection.
    private async Task<bool> ConstructDroidGuardResponseAndSendAsync(
        IDroidGuardCommController.IDroidGuardConnection connection,
        ReportSignalsResponse successfulReportSignalsResponse, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return false;
        }

        // Save token.
        byte[] token = Convert.FromBase64String(successfulReportSignalsResponse.Token);

        // Construct response.
        var sendBytes = new byte[DroidGuardResponseHeaderLen + token.Length];
        BitConverter.GetBytes(DroidGuardResponseHeaderMagicConstant).CopyTo(sendBytes, 0);
        BitConverter.GetBytes(token.Length).CopyTo(sendBytes, 2);
        Buffer.BlockCopy(token, 0, sendBytes, DroidGuardResponseHeaderLen, token.Length);
        return await connection.SendAsync(sendBytes, 0, sendBytes.Length);
    }

    /// <summary>
    /// Returns false without writing anything once ct is cancelled. Otherwise it returns whether
    /// the send succeeded, and the v1 path uses that result as its keep-open flag.
    /// </summary>
    private async Task<bool> SendErrorMessageAsync(
        IDroidGuardCommController.IDroidGuardConnection connection, SignalsError error,
        CancellationToken ct, string message = "")
    {
        if (ct.IsCancellationRequested)
        {
            return false;
        }

        /* Construct an error response. */
        int strLenIncludingNull = message.Length + 1;
        int payloadLen = 1 /* For the error code */ + strLenIncludingNull;
        int totalBufferLen = DroidGuardErrorHeaderLen + payloadLen;

        byte[] bufferToSend = new byte[totalBufferLen];
        int offset = 0;
        BitConverter.GetBytes(DroidGuardErrorHeaderMagicConstant).CopyTo(bufferToSend, offset);
        offset += sizeof(ushort);
        BitConverter.GetBytes(payloadLen).CopyTo(bufferToSend, offset);
        offset += sizeof(int);
        // Two bytes are written but the offset advances by one. The value fits in a byte, so on
        // little-endian platforms the second byte is zero and is then overwritten by the message
        // or by the trailing null.
        BitConverter.GetBytes((short)(byte)error).CopyTo(bufferToSend, offset);
        offset += sizeof(byte);
        // ASCII encoding gives exactly one byte per character, with non-ASCII characters replaced
        // by '?', so strBytes.Length matches message.Length and the buffer size holds.
        byte[] strBytes = System.Text.Encoding.ASCII.GetBytes(message);
        Buffer.BlockCopy(strBytes, 0, bufferToSend, offset, strBytes.Length);
        offset += strBytes.Length;
        bufferToSend[offset] = 0; // Trailing null byte in error message

        // Send the message.
        var successfulSend = await connection.SendAsync(bufferToSend, 0, totalBufferLen);
        
        if (!successfulSend)
        {
            _log.Debug(
                $"Send error {error} with message '{message}' failed, client disconnected.");
        }

        return successfulSend;
    }
    
    /// <summary>
    /// Builds the same error frame as SendErrorMessageAsync, but reports a cancelled token or a
    /// failed send by throwing DroidGuardException. That makes the v2 caller close the connection.
    /// </summary>
    private async Task SendErrorMessageV2Async(
        IDroidGuardCommController.IDroidGuardConnection connection, SignalsError error,
        CancellationToken ct, string message = "")
    {
        if (ct.IsCancellationRequested)
        {
            throw new DroidGuardException("module is disposed");
        }

        /* Construct an error response. */
        int strLenIncludingNull = message.Length + 1;
        int payloadLen = 1 /* For the error code */ + strLenIncludingNull;
        int totalBufferLen = DroidGuardErrorHeaderLen + payloadLen;

        byte[] bufferToSend = new byte[totalBufferLen];
        int offset = 0;
        BitConverter.GetBytes(DroidGuardErrorHeaderMagicConstant).CopyTo(bufferToSend, offset);
        offset += sizeof(ushort);
        BitConverter.GetBytes(payloadLen).CopyTo(bufferToSend, offset);
        offset += sizeof(int);
        BitConverter.GetBytes((short)(byte)error).CopyTo(bufferToSend, offset);
        offset += sizeof(byte);
        byte[] strBytes = System.Text.Encoding.ASCII.GetBytes(message);
        Buffer.BlockCopy(strBytes, 0, bufferToSend, offset, strBytes.Length);
        offset += strBytes.Length;
        bufferToSend[offset] = 0; // Trailing null byte in error message

        // Send the message.
        var successfulSend = await connection.SendAsync(bufferToSend, 0, totalBufferLen);
        
        if (!successfulSend)
        {
            _log.Debug(
                $"Send error {error} with message '{message}' failed, client disconnected.");
            throw new DroidGuardException("send failed");
        }
    }

    /// <summary>
    /// A success carries the signals response. A failure carries the error, an "E&lt;code&gt;:
    /// detail" text and the numeric status code.
    /// </summary>
    private static DroidGuardResultOrError CreateDroidGuardResultOrError(SignalCollectionResult result)
    {
        if (result.Ok)
        {
            return new DroidGuardResultOrError(result.Response);
        }

        return new DroidGuardResultOrError(result.Error.Error,
            CreateRpcErrorDetailStr(result.Error.Code, result.Error.Detail), (int)result.Error.Code);
    }

    /// <summary>
    /// Attaches the nonce and Android user id to the latency event logged after each request.
    /// </summary>
    private RecordDetails CreateRecordDetails(string nonce, int userId) =>
        new()
        {
            TsExecutionDetails = new TSExecutionDetails
            {
                Nonce = nonce,
                AndroidUserId = userId,
            },
        };

    /// <summary>
    /// Combines the gRPC status code number and the detail text; for StatusCode.Unavailable (14)
    /// and detail "x" the result is "E14: x".
    /// </summary>
    private static string CreateRpcErrorDetailStr(Grpc.Core.StatusCode errorCode, string detail) =>
        string.Format("E{0}: {1}", (int)errorCode, detail);
}
