using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.Security.Signals
{
    public class SignalsRuntimeModuleScope : Scope
    {
        private static readonly Play.Games.Logging.Logger _log = Play.Games.Logging.Logger
            .ForEnclosingType();

        private readonly ISignalsCallbacksModule _callbacksModule;

        private readonly ISecurityInterop _securityInterop;

        /// <summary>
        ///     Context for this signals session.
        /// </summary>
        private IntPtr _securityContext;
        
        /// <summary>
        ///     Thread that processes the queue of security challenges to be run
        /// </summary>
        private Thread _signalsThread;

        /// <summary>
        ///     Queue of security challenges to be run by this module
        /// </summary>
        private readonly IAwaitableConcurrentQueue<SecurityChallenge> _threadMessageQueue =
            new AwaitableConcurrentQueue<SecurityChallenge>();

        public SignalsRuntimeModuleScope(
            ISignalsCallbacksModule callbacksModule,
            ISecurityInterop securityInterop)
            : base(null)
        {
            _callbacksModule = Utils.Require.NotNull(callbacksModule);
            _securityInterop = Utils.Require.NotNull(securityInterop);
        }

        /// <inheritdoc />
        protected override Task OnActivatingAsync()
        {
            /// Reserve security context
            _securityContext = _securityInterop.PssInitializeSecurityForService();

            /// Register callbacks (shared with EP signals core)
            _callbacksModule?.RegisterCallbacks(_securityContext);
            
            /// Begin thread that will process security challenges
            var state = new SignalsThreadState
            {
                SecurityContext = _securityContext,
                MessageQueue = _threadMessageQueue,
                CancellationToken = InvalidationToken,
                // This callback marshals the internal signal response from the signal service to the
                // module, so it can be re-threaded to whoever entered challenges for the signal
                SignalCallback = (signal) =>
                {
                    // The event is read once for the check and again for the invoke; a handler
                    // removed in between only means the warning was not logged.
                    if (SecuritySignalReceived == null)
                    {
                        _log.Warn($"No recipient for service response {signal.Nonce}");
                    }

                    // Raised on the signals thread, not the thread that enqueued the challenge;
                    // handlers must do their own marshalling.
                    SecuritySignalReceived?.Invoke(this, new SecuritySignalArgs(Component.Service, signal));
                }, 

                SecurityInterop = _securityInterop
            };
            
            _signalsThread = new Thread(state.ThreadProc)
            {
                Priority = ThreadPriority.Lowest
            };
            _signalsThread.Start();

            return Task.CompletedTask;
        }

        /// <summary>
        ///     Event to notify when security signal results are available. These results may or may not
        ///     have been requested by this module.
        /// </summary>
        public event EventHandler<SecuritySignalArgs> SecuritySignalReceived;

        /// <summary>
        ///     Entry point for all other modules to have security action performed
        /// </summary>
        /// <param name="challenge">The security challenge to be completed</param>
        public void BeginGatherSignals(SecurityChallenge challenge)
        {
            // Only queues the challenge; the result arrives later through SecuritySignalReceived,
            // matched by Nonce.
            _threadMessageQueue.Enqueue(challenge);
        }

        /// <inheritdoc />
        protected override void OnInvalidated()
        {
            // Join must come before disposing the queue and shutting down the context, because the
            // thread may still be dequeuing or running a challenge against that context.
            _signalsThread?.Join();
            _threadMessageQueue.Dispose();

            // Zero means activation never reserved a context, so there is nothing to shut down.
            if (_securityContext != IntPtr.Zero)
            {
                _securityInterop.Shutdown(_securityContext);
            }
        }

        private delegate void SignalsThreadSignalCallback(SecuritySignal signal);

        /// <summary>
        ///     State object for the security signals thread. Handles enqueuing security challenge
        ///     requests and their corresponding returned security signals
        /// </summary>
        private class SignalsThreadState
        {
            public IntPtr SecurityContext;
            public IAwaitableConcurrentQueue<SecurityChallenge> MessageQueue;
            public SignalsThreadSignalCallback SignalCallback;
            public CancellationToken CancellationToken;

            public ISecurityInterop SecurityInterop;

            public void ThreadProc()
            {
                // This thread waits for the loop to end, so joining it also waits for any challenge
                // still running, even after the loop resumes on whatever thread finishes the dequeue.
                ThreadProcAsync().GetAwaiter().GetResult();
            }

            private async Task ThreadProcAsync()
            {
                // Cancellation is checked between challenges only; a challenge already running is
                // allowed to finish.
                while (!CancellationToken.IsCancellationRequested)
                {
                    SecurityChallenge challenge;

                    /// Dequeue challenges until the module is shutdown
                    try
                    {
                        challenge = await MessageQueue.DequeueAsync(CancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Invalidation while waiting ends the loop quietly so OnInvalidated's Join
                        // can return.
                        break;
                    }

                    /// And submit those challenges to the security core to be computed and completed. As
                    /// they complete, queue them up for the module to deliver to external systems.
                    try
                    {
                        SignalCallback(RunChallenge(SecurityContext, challenge));
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"Signal handler failed for {challenge.Nonce}: {ex}");
                    }
                }
            }

            private SecuritySignal RunChallenge(IntPtr context, SecurityChallenge challenge)
            {
                // The buffer is sized from the challenge, and outputSize returned by the interop
                // selects how much of it becomes the response; a return larger than OutputSize
                // would make CopyFrom throw.
                var output = new byte[challenge.OutputSize];

                var outputSize = 0;
                var result = 0;

                var timer = System.Diagnostics.Stopwatch.StartNew();

                try
                {
                    outputSize = SecurityInterop.CallWithContext(
                        context,
                        challenge.Request.ToByteArray(),
                        challenge.Request.Length,
                        challenge.Nonce,
                        output,
                        challenge.OutputSize);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Could not run challenge: {ex}");
                    // StatusCode stays 0 on success; on failure it carries the exception's HResult
                    // and outputSize stays 0, so Response is empty.
                    result = ex.HResult;
                }

                timer.Stop();

                return new SecuritySignal
                {
                    Nonce = challenge.Nonce,
                    StatusCode = result,
                    ExecutionLatencyNs = timer.ElapsedTicks * 100,
                    Response = Google.Protobuf.ByteString.CopyFrom(output, 0, outputSize)
                };
            }
        }
    }
}
