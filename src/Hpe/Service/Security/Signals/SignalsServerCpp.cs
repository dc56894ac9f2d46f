/*
 * Bridges IssueSignals and ReportSignals calls to a native signal service client created through
 * ISecurityInterop, and turns its callback-based replies into awaitable results. Activation waits
 * for the flags controller and the gRPC environment, stores the three callback delegates in fields
 * and then creates the native client with them. Each call attempt takes a new ID from a shared
 * counter and parks a TaskCompletionSource under that ID in a per-RPC dictionary. It then fetches
 * an access token for the caller's account and hands the serialized request to native code, and
 * the matching response callback removes the entry and completes it. Timeout, retry and backoff
 * values come from the flags, and invalidation shuts the native client down.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Signals.V1;
using Google.Hpe.Utils;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;
using Grpc.Core;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Activation must finish before any call, because the flags controller, the native client
    /// handle and the delegates are all set in OnActivatingAsync.
    /// </summary>
    public class SignalsServerCpp : Scope
    {
        private static readonly Logger _log = Logger
            .ForEnclosingType();

        /// <summary>
        /// Chosen once in the constructor and passed to CreateSignalServiceClient during
        /// activation.
        /// </summary>
        public enum EndpointType
        {
            Staging = 1,
            Production = 2
        }

        private readonly IAccountsModule _accountsModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly ISecurityInterop _securityInterop;

        private readonly EndpointType _endpointType;

        private IPhenotypeFlagsController _phenotypeFlagsController;

        /// <summary>
        /// One counter serves both RPC kinds, and IncrementAndGet gives every attempt, each retry
        /// included, a fresh ID.
        /// </summary>
        private AtomicInteger _nextCallbackTaskId;

        // Opaque SignalServiceClient handle
        private IntPtr _signalServiceClient;

        // C# wrapper to this is pinned through _signalServiceClientCallback.
        // The return value of this callback indicates whether the client should enqueue the
        // request to get an access token (true) or make the request already in possession of an
        // access token (false).
        private SignalServerClientDataCallback _signalServiceClientCallback;

        // C# wrapper to this is pinned through _issueSignalsResponseCallback
        // Respond to the IssueSignals RPC.
        private IssueSignalsResponseCallback _issueSignalsResponseCallback;

        // C# wrapper to this is pinned through _reportSignalsResponseCallback
        // Respond to the ReportSignals RPC.
        private ReportSignalsResponseCallback _reportSignalsResponseCallback;

        // Callback tasks from RPCs coming back as a reply from the signal server client.
        // The index for this structure is the callback task ID.
        private readonly ConcurrentDictionary<
            int, TaskCompletionSource<RpcResponseOrError<IssueSignalsResponse>>>
            _issueSignalsResponseTask =
                new ConcurrentDictionary<
                    int, TaskCompletionSource<RpcResponseOrError<IssueSignalsResponse>>>();

        /// <summary>
        /// Kept apart from the IssueSignals map so that each response callback looks IDs up in a
        /// map of its own result type.
        /// </summary>
        private readonly ConcurrentDictionary<
            int, TaskCompletionSource<RpcResponseOrError<ReportSignalsResponse>>>
            _reportSignalsResponseTask =
                new ConcurrentDictionary<
                    int, TaskCompletionSource<RpcResponseOrError<ReportSignalsResponse>>>();

        /// <summary>
        /// bssConfigurationProvider is read only here, to pick staging or production, and is not
        /// kept, so the endpoint cannot change for this scope's life.
        /// </summary>
        public SignalsServerCpp(
            IAccountsModule accountsModule,
            IPhenotypeModule phenotypeModule,
            IGatewayClientModule gatewayClientModule,
            IBssConfigurationProvider bssConfigurationProvider,
            ISecurityInterop securityInterop)
            : base(null)
        {
            _accountsModule = Require.NotNull(accountsModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _securityInterop = Require.NotNull(securityInterop);

            _endpointType = bssConfigurationProvider.EndpointUrlProvider.IsStagingEndpoint
                ? EndpointType.Staging
                : EndpointType.Production;
        }

        /// <summary>
        /// The order matters. Flags must be available before any RPC property is read, and the
        /// native client is created only after the gRPC environment is ready.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            // The returned controller backs RpcTimeout and the other flag-backed properties, so
            // they cannot be read before this line has run.
            _phenotypeFlagsController = await AddGuardiansAsync(
                _phenotypeModule.FlagsController);

            // Need to wait for GrpcCallInvoker to be setup before creating native client.
            await _gatewayClientModule.WaitForGrpcEnvironmentSetupAsync(InvalidationToken);

            // Each method-group conversion creates a new delegate object, and storing these
            // objects keeps the exact instances handed to native code reachable for as long as the
            // scope lives.
            _signalServiceClientCallback = SignalServiceClientCallback;
            _issueSignalsResponseCallback = IssueSignalsResponseCallback;
            _reportSignalsResponseCallback = ReportSignalsResponseCallback;

            // Every later interop call and ShutdownSignalServiceClient take the handle returned
            // here.
            _signalServiceClient = _securityInterop.CreateSignalServiceClient(
                _signalServiceClientCallback,
                _endpointType,
                _issueSignalsResponseCallback,
                _reportSignalsResponseCallback);
        }

        
        /// <summary>
        /// Each failure it handles becomes an empty string rather than an exception: an empty
        /// email, an account that is not authenticated or not onboarded, a timeout, or a
        /// cancellation. Callers pass that empty string on to native code unchanged.
        /// </summary>
        private async Task<string> GetAccessTokenAsync(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                _log.Error($"Provided empty email to fetch access token");
                return "";
            }

            var accountControllerScope = _accountsModule.GetAccountScope(
                email);

            try
            {
                // The lambda runs against the account controller once its scope is active. A null
                // result means the account is either not authenticated or not onboarded, and no
                // token is requested.
                var authenticatedAccountScope = await WhenActive(
                        accountControllerScope
                    ).
                    BlockingReturn(
                        accountController =>
                        {
                            if (!accountController.IsAuthenticated ||
                                !accountController.IsOnboarded)
                            {
                                return null;
                            }

                            return accountController.GetAuthenticatedScope();
                        });

                if (authenticatedAccountScope == null)
                {
                    _log.Warn($"No authenticated account found to retrieve access token.");
                    return "";
                }

                return await WhenActive(authenticatedAccountScope).AsyncReturn(
                    async (authenticatedAccountController, invalidationToken) =>
                    {
                        // The timeout is read from the flags on each fetch, so a flag of 5000
                        // gives a 5 second limit. The linked source also cancels when the
                        // authenticated account scope is invalidated.
                        TimeSpan accessTokenTimeout =
                            TimeSpan.FromMilliseconds(_phenotypeFlagsController.Flags
                                                                               .SignalsFeature
                                                                               .GetAccessTokenTimeoutMs);

                        using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(
                                   invalidationToken))
                        {
                            timeoutCts.CancelAfter(accessTokenTimeout);
                            // Reads token changes until a non-empty one appears. If the sequence
                            // ends without one, the empty string below is returned. A cancelled
                            // wait that throws OperationCanceledException reaches the catch at the
                            // end.
                            await foreach (
                                string accessToken in authenticatedAccountController
                                                     .ObservableAccessToken.AllChangesAsync(timeoutCts.Token))
                            {
                                if (!string.IsNullOrEmpty(accessToken))
                                {
                                    return accessToken;
                                }
                            }

                            return "";
                        }
                    });
            }
            catch (OperationCanceledException)
            {
                // Timeouts and invalidation also give an empty token, so the RPC is still sent.
                _log.Warn($"Can't get access token from account.");
                return "";
            }
        }


        // HPE gRPC proxy callbacks

        // `callbackData` is modifiable for SignalServiceClient to set our RPC parameters.
        private bool SignalServiceClientCallback(
            ref CallbackData callbackData)
        {
            // These are filled in from the current flags each time native code asks, so flag
            // changes reach later native requests without recreating the client.
            callbackData.rpcTimeout = RpcTimeout;
            callbackData.rpcRetryAttempts = RpcRetryAttempts;
            callbackData.rpcBackoffMs = RpcBackoffMs;
            callbackData.rpcBackoffMultiplier = RpcBackoffMultiplier;

            // Returns true if access token is needed.
            return true;
        }

        // This is called back by HPE's wrapper, indicating that the IssueSignals
        // RPC has returned a response or an error.
        private void IssueSignalsResponseCallback(
            int callbackTaskId,
            int errorCode,
            byte[] rpcResponse,
            int responseLen)
        {
            // TryRemove lets each ID complete at most once. A second or late reply for an ID, or a
            // reply for an ID never registered here, finds nothing and is only logged.
            if (!_issueSignalsResponseTask.TryRemove(
                    callbackTaskId,
                    out TaskCompletionSource<RpcResponseOrError<IssueSignalsResponse>> resultTcs))
            {
                _log.Warn(
                    $"IssueSignals RPC error:",
                    $"Unable to retrieve callback task with ID {callbackTaskId}");
                
                return;
            }

            // Note, this is called back by CallbackTask's completion handler, whose invocation of
            // this method is wrapped in a try/catch. So we must not directly throw an exception here
            // since it'll be swallowed.
            RpcResponseOrError<IssueSignalsResponse> response;
            // On error, the payload is read as UTF-8 message text rather than as a protobuf
            // message. Only responseLen bytes are used, so the array may be longer than the
            // payload.
            if (errorCode != (int)StatusCode.OK)
            {
                string errorString = System.Text.Encoding.UTF8.GetString(rpcResponse, 0, responseLen);
                response = new RpcResponseOrError<IssueSignalsResponse>((StatusCode)errorCode, errorString);
            }
            else
            {
                var result = IssueSignalsResponse.Parser.ParseFrom(
                    ByteString.CopyFrom(rpcResponse, 0, responseLen));
                response = new RpcResponseOrError<IssueSignalsResponse>(result);
            }

            // TrySetResult returns false only when the source already holds a result, a
            // cancellation or an exception, and this reply is then dropped.
            if (!resultTcs.TrySetResult(response))
            {
                _log.Warn(
                    $"IssueSignals RPC error:",
                    $"Unable to set result for callback task with ID {callbackTaskId}");
            }
        }

        // This is called back by HPE's wrapper, indicating that the ReportSignals
        // RPC has returned a response or an error.
        private void ReportSignalsResponseCallback(
            int callbackTaskId,
            int errorCode,
            byte[] rpcResponse,
            int responseLen)
        {
            // Mirrors IssueSignalsResponseCallback but looks only in the report map, so an ID
            // registered by an IssueSignals attempt is never matched here.
            if (!_reportSignalsResponseTask.TryRemove(
                    callbackTaskId,
                    out TaskCompletionSource<RpcResponseOrError<ReportSignalsResponse>> resultTcs))
            {
                _log.Warn(
                    $"ReportSignals RPC error:",
                    $"Unable to retrieve callback task with ID {callbackTaskId}");
                
                return;
            }

            // Note, this is called back by CallbackTask's completion handler, whose invocation of
            // this method is wrapped in a try/catch. So we must not directly throw an exception here
            // since it'll be swallowed.
            RpcResponseOrError<ReportSignalsResponse> response;
            if (errorCode != (int)StatusCode.OK)
            {
                string errorString = System.Text.Encoding.UTF8.GetString(rpcResponse, 0, responseLen);
                response = new RpcResponseOrError<ReportSignalsResponse>((StatusCode)errorCode, errorString);
            }
            else
            {
                var result = ReportSignalsResponse.Parser.ParseFrom(
                    ByteString.CopyFrom(rpcResponse, 0, responseLen));
                response = new RpcResponseOrError<ReportSignalsResponse>(result);
            }

            if (!resultTcs.TrySetResult(response))
            {
                _log.Warn(
                    $"ReportSignals RPC error:",
                    $"Unable to set result for callback task with ID {callbackTaskId}");
            }
        }

        /// <summary>
        /// The request is serialized once and the bytes are reused on every attempt. Each attempt
        /// gets a new ID and a freshly fetched token. Unavailable and Aborted errors are retried
        /// after a delay, and any other result, success or error, is returned at once.
        /// </summary>
        public async Task<RpcResponseOrError<IssueSignalsResponse>> IssueAndVerifySignalsAsync(
            IssueSignalsRequest request,
            SignalsContext context)
        {
            byte[] rpcRequest = request.ToByteArray();

            // Retry calling the server if received these errors:
            // 1) StatusCode.UNAVAILABLE
            // 2) StatusCode.ABORTED
            int attempt = 0;
            // Flags are read once per call, so a flag change during the retries has no effect.
            // Example: with 3 attempts, 100 ms backoff and a multiplier of 2, three Unavailable
            // replies cause delays of 100, 200 and 400 ms, and the third delay comes after the
            // final attempt, before its error is returned.
            int maxAttempts = RpcRetryAttempts;
            double currentBackoffMs = RpcBackoffMs;
            double backoffMultiplier = RpcBackoffMultiplier;
            // If the retry flag is zero or negative the loop never runs, and this default value is
            // what the call returns.
            RpcResponseOrError<IssueSignalsResponse> response = default;
            
            while (attempt++ < maxAttempts)
            {
                if (IsInvalidated)
                {
                    _log.Warn($"IssueSignals RPC error: Scope invalidated before making RPC call.");
                    return new RpcResponseOrError<IssueSignalsResponse>(
                        StatusCode.Internal,
                        "Scope invalidated before making RPC call.");
                }

                // Each attempt gets its own source, so a late reply to an earlier attempt
                // completes that older source and not the current one.
                var resultTcs = new TaskCompletionSource<RpcResponseOrError<IssueSignalsResponse>>();

                int callbackTaskId = _nextCallbackTaskId.IncrementAndGet();
                if (!_issueSignalsResponseTask.TryAdd(callbackTaskId, resultTcs))
                {
                    _log.Warn(
                        $"IssueSignals RPC error:",
                        $"Unable to add callback task with ID {callbackTaskId}");
                    return new RpcResponseOrError<IssueSignalsResponse>(
                        StatusCode.Internal, "Unable to add callback task");
                }

                // The token is fetched after the entry is registered and before the wait starts,
                // so time spent here does not count toward RpcTimeout.
                string accessToken = await GetAccessTokenAsync(context.Email);
                // Any return value is unused. The reply arrives later through
                // IssueSignalsResponseCallback, keyed by callbackTaskId.
                _securityInterop.IssueAndVerifySignalsAsync(
                    _signalServiceClient,
                    rpcRequest,
                    accessToken,
                    callbackTaskId);

                try
                {
                    // If this wait, or the backoff delay below, throws OperationCanceledException,
                    // the call returns an Internal error instead of retrying.
                    response = await resultTcs.WaitAsOwnerAsync(
                            TimeSpan.FromMilliseconds(RpcTimeout),
                            InvalidationToken);

                    // If we receive an error and it's a network error, it's retriable.
                    // Back off the retry time by a multiplier.
                    if (!response.Ok && (response.GetError().ErrorCode ==
                                            StatusCode.Unavailable
                                        || response.GetError().ErrorCode == StatusCode.Aborted))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(currentBackoffMs),
                            InvalidationToken);
                        currentBackoffMs *= backoffMultiplier;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    _log.Info(
                        $"IssueSignals RPC error:",
                        $"IssueSignals RPC response for {callbackTaskId} was cancelled");
                    return new RpcResponseOrError<IssueSignalsResponse>(
                        StatusCode.Internal, "IssueSignals RPC response was cancelled");
                }
            }

            // When every attempt failed with a retryable code, this is the last of those errors.
            return response;
        }

        /// <summary>
        /// Runs the same attempt loop as IssueAndVerifySignalsAsync. It registers in the report map
        /// and sends through ReportSignalsAsync, so replies come back through
        /// ReportSignalsResponseCallback.
        /// </summary>
        public async Task<RpcResponseOrError<ReportSignalsResponse>> ReportSignalsAsync(
            ReportSignalsRequest request,
            SignalsContext context)
        {
            byte[] rpcRequest = request.ToByteArray();

            // Retry calling the server if received these errors:
            // 1) StatusCode.UNAVAILABLE
            // 2) StatusCode.ABORTED
            int attempt = 0;
            int maxAttempts = RpcRetryAttempts;
            double currentBackoffMs = RpcBackoffMs;
            double backoffMultiplier = RpcBackoffMultiplier;
            RpcResponseOrError<ReportSignalsResponse> response = default;

            while (attempt++ < maxAttempts)
            {
                if (IsInvalidated)
                {
                    _log.Warn($"ReportSignals RPC error: Scope invalidated before making RPC call.");
                    return new RpcResponseOrError<ReportSignalsResponse>(
                        StatusCode.Internal,
                        "Scope invalidated before making RPC call.");
                }

                var resultTcs = new TaskCompletionSource<RpcResponseOrError<ReportSignalsResponse>>();

                int callbackTaskId = _nextCallbackTaskId.IncrementAndGet();
                if (!_reportSignalsResponseTask.TryAdd(callbackTaskId, resultTcs))
                {
                    _log.Warn(
                        $"ReportSignals RPC error:",
                        $"Unable to add callback task with ID {callbackTaskId}");
                    return new RpcResponseOrError<ReportSignalsResponse>(
                        StatusCode.Internal, "Unable to add callback task");
                }

                // As in IssueAndVerifySignalsAsync, an empty token from a failed lookup is still
                // sent.
                string accessToken = await GetAccessTokenAsync(context.Email);
                _securityInterop.ReportSignalsAsync(
                    _signalServiceClient,
                    rpcRequest,
                    accessToken,
                    callbackTaskId);

                try
                {
                    // Uses the same flag-backed timeout as IssueSignals, in milliseconds, and the
                    // same cancellation handling.
                    response = await resultTcs.WaitAsOwnerAsync(
                            TimeSpan.FromMilliseconds(RpcTimeout),
                            InvalidationToken);

                    // If we receive an error and it's a network error, it's retriable.
                    // Back off the retry time by a multiplier.
                    if (!response.Ok && (response.GetError().ErrorCode ==
                                            StatusCode.Unavailable
                                        || response.GetError().ErrorCode == StatusCode.Aborted))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(currentBackoffMs),
                            InvalidationToken);
                        currentBackoffMs *= backoffMultiplier;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    _log.Info(
                        $"ReportSignals RPC error:",
                        $"ReportSignals RPC response for {callbackTaskId} was cancelled");
                    return new RpcResponseOrError<ReportSignalsResponse>(
                        StatusCode.Internal, "ReportSignals RPC response was cancelled");
                }
            }

            return response;
        }

        /// <summary>
        /// Only the native client is shut down here. Sources still in the two maps are not
        /// completed, so pending waits end through InvalidationToken or their timeout.
        /// </summary>
        protected override void OnInvalidated()
        {
            _securityInterop.ShutdownSignalServiceClient(_signalServiceClient);
        }

        /// <summary>
        /// Each of these properties reads the flags on every access. The call methods read them
        /// once per call, while SignalServiceClientCallback reads them every time native code
        /// invokes it.
        /// </summary>
        private long RpcTimeout =>
            _phenotypeFlagsController.Flags.SignalsFeature.SignalsServerRpcTimeoutMs;

        private int RpcRetryAttempts =>
            _phenotypeFlagsController.Flags.SignalsFeature.SignalsServerMaxRetries;

        private long RpcBackoffMs =>
            _phenotypeFlagsController.Flags.SignalsFeature.SignalsServerRpcBackoffMs;

        private double RpcBackoffMultiplier =>
            _phenotypeFlagsController.Flags.SignalsFeature.SignalsServerRpcBackoffMultiplier;
    }
}
