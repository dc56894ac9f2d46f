/*
 * Runs security signal collections: it asks the signals server for challenge programs, runs each
 * one in its zone (the service, the emulator VM or Android), and reports every zone's outcome back
 * to the server. CollectSignalsAsync bounds the whole operation with a flag-driven timeout and the
 * scope's invalidation token. CollectSignalsInternalAsync then issues, extracts, executes and
 * reports, in that order. ExecuteChallengeProgramAsync picks a per-zone semaphore and runner. Each
 * runner subscribes to a signal event, triggers the program and completes a TaskCompletionSource
 * with the first signal whose nonce, and for Android whose user id, matches. Once the scope is
 * activated, passive collections start on app launches and security triggers, and latency and
 * outcome events go to an account or global recorder logger.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Signals.V1;
using Google.Play.Games.Metrics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// A scope whose activation wires up passive collection triggers and whose flags controller
    /// supplies every timeout. The three zone locks are per instance, so two instances do not
    /// serialize against each other.
    /// </summary>
    public sealed class SignalsIpcModuleScope : Scope
    {
        /// <summary>
        /// This lock is used to prevent concurrent execution of challenge programs in the Android
        /// emulator zone. Android programs in our design are supposed to be much more intensive than
        /// other backends, so we want to avoid running them concurrently.
        /// </summary>
        private readonly SemaphoreSlim _androidChallengeLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        /// <summary>
        /// This lock is used to prevent concurrent execution of challenge programs in the Emulator
        /// zone. Emulator programs in our design are supposed to be much more intensive than
        /// other backends, so we want to avoid running them concurrently.
        /// </summary>
        private readonly SemaphoreSlim _emulatorChallengeLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        /// <summary>
        /// This lock is used to prevent concurrent execution of challenge programs in the Service
        /// zone. Depending on the exact implementation of the Service zone backend, these programs
        /// may be lightweight enough that they can be executed concurrently, but running them
        /// concurrently might lead to unexpected behavior.
        /// </summary>
        private readonly SemaphoreSlim _serviceChallengeLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        /// <summary>
        /// Source of service-zone signals: BeginGatherSignals starts a program and
        /// SecuritySignalReceived delivers its output.
        /// </summary>
        private readonly ISignalsRuntimeModule _signalsRuntimeModule;
        /// <summary>
        /// Supplies the emulator controller and raises the Android, emulator and security-trigger
        /// events used here.
        /// </summary>
        private readonly IEmulatorModule _emulatorModule;
        /// <summary>
        /// Looked up by email only to pick a per-account recorder logger.
        /// </summary>
        private readonly IAccountsModule _accountsModule;
        /// <summary>
        /// Its AppLaunched event starts passive collections while the scope is active.
        /// </summary>
        private readonly IAppSessionModule _appSessionModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Carries the IssueSignals and ReportSignals round trips.
        /// </summary>
        private readonly ISignalsServerModule _signalsServerModule;
        /// <summary>
        /// Supplies the per-account and global recorder loggers used for every event logged here.
        /// </summary>
        private readonly Play.Games.Service.Recorder.API.IRecorderModule _recorderModule;
        /// <summary>
        /// Supplies the flags controller obtained during activation.
        /// </summary>
        private readonly IPhenotypeModule _phenotypeModule;
        /// <summary>
        /// Sent as ClientVersion in both the issue and the report requests.
        /// </summary>
        private readonly string _clientVersion;

        /// <summary>
        /// Set during activation; read by the Android and emulator runners to get the
        /// emulator-ready scope.
        /// </summary>
        private IEmulatorController _emulatorController;
        /// <summary>
        /// Set during activation. Every timeout lookup reads its flags, so timeouts follow the flag
        /// values current at each call.
        /// </summary>
        private IPhenotypeFlagsController _phenotypeFlagsController;

        // Fires SignalCollectionCompleted when complete, on success and failures
        internal event EventHandler<ReportSignalsResponseArgs> SignalCollectionCompleted;

        /// <summary>
        /// Every dependency is checked for null. Only the version is optional, and it falls back to
        /// the environment's version when clientVersion is null.
        /// </summary>
        public SignalsIpcModuleScope(
            ISignalsRuntimeModule signalsRuntimeModule,
            IEmulatorModule emulatorModule,
            IAccountsModule accountsModule,
            ISignalsServerModule signalsServerModule,
            Play.Games.Service.Recorder.API.IRecorderModule recorderModule,
            IPhenotypeModule phenotypeModule,
            IAppSessionModule appSessionModule,
            IBattlestarEnvironment battlestarEnvironment,
            Service.BattlestarVersion clientVersion = null)
        {
            _signalsRuntimeModule = Require.NotNull(signalsRuntimeModule);
            _emulatorModule = Require.NotNull(emulatorModule);
            _accountsModule = Require.NotNull(accountsModule);
            _signalsServerModule = Require.NotNull(signalsServerModule);
            _recorderModule = Require.NotNull(recorderModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _appSessionModule = Require.NotNull(appSessionModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _clientVersion = clientVersion?.Value ?? battlestarEnvironment.Version;
        }

        /// <summary>
        /// Obtains the controllers before subscribing to the triggering events, so a collection
        /// started by a handler already finds the flags controller set for its timeouts.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (_emulatorController, _phenotypeFlagsController) =
                await AddGuardiansAsync(_emulatorModule.Controller, _phenotypeModule.FlagsController, Array.Empty<IScope>());

            _emulatorModule.SecurityTriggerReceived += ProcessSecurityTrigger;
            _appSessionModule.AppLaunched += OnAppLaunched;
        }

        /// <summary>
        /// Removes the two handlers added on activation, so no new passive collection starts after
        /// invalidation; collections already running are not touched here.
        /// </summary>
        protected override void OnInvalidated()
        {
            _emulatorModule.SecurityTriggerReceived -= ProcessSecurityTrigger;
            _appSessionModule.AppLaunched -= OnAppLaunched;
        }

        /// <summary>
        /// Maps the request type to the event for total client-side collection latency; any type
        /// other than Active or Passive falls to the generic code. The next two methods follow the
        /// same pattern for the issue and report calls.
        /// </summary>
        private static BattlestarEventCode GetClientResponseLatencyEventCode(RequestType requestType)
        {
            return requestType switch
            {
                RequestType.Active => BattlestarEventCode.EventCodeSignalsCollectionCompletedClientActiveResponse,
                RequestType.Passive => BattlestarEventCode.EventCodeSignalsCollectionCompletedClientPassiveResponse,
                _ => BattlestarEventCode.EventCodeSignalsCollectionCompletedClientResponse,
            };
        }

        private static BattlestarEventCode GetIssueSignalLatencyEventCode(RequestType requestType)
        {
            return requestType switch
            {
                RequestType.Active => BattlestarEventCode.EventCodeIssueSignalsActiveLatency,
                RequestType.Passive => BattlestarEventCode.EventCodeIssueSignalsPassiveLatency,
                _ => BattlestarEventCode.EventCodeIssueSignalsLatency,
            };
        }

        private static BattlestarEventCode GetReportSignalLatencyEventCode(RequestType requestType)
        {
            return requestType switch
            {
                RequestType.Active => BattlestarEventCode.EventCodeReportSignalsActiveLatency,
                RequestType.Passive => BattlestarEventCode.EventCodeReportSignalsPassiveLatency,
                _ => BattlestarEventCode.EventCodeReportSignalsLatency,
            };
        }

        // Perform an active or passive security checkup.
        public async Task<SignalCollectionResult> CollectSignalsAsync(
            string nonce,
            RequestType requestType,
            SignalsContext context = default,
            CancellationToken cancellationToken = default)
        {
            // Measures the whole call, including time spent until the timeout or cancellation, for
            // the client response latency event below.
            var timer = Stopwatch.StartNew();
            // Awaiting an empty Task.Run with ConfigureAwait(false) lets the rest of the method
            // continue without the caller's synchronization context whenever that await does not
            // complete synchronously.
            await Task.Run(() => { }).ConfigureAwait(false);

            // Active requests use ActiveOperationTimeoutMs and any other type uses the passive
            // value. This one limit covers issuance, all zone runs and the report together.
            TimeSpan overallTimeoutDuration = GetOperationTimeout(requestType);

            // Linking the scope's InvalidationToken with the caller's token means either one, or
            // the CancelAfter below, cancels cts.Token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(InvalidationToken, cancellationToken);
            SignalCollectionResult result;
            try
            {
                // For example, a passive operation timeout flag of 30000 cancels cts.Token 30
                // seconds from here if the collection is still running.
                cts.CancelAfter(overallTimeoutDuration);
                result = await CollectSignalsInternalAsync(nonce, requestType, cts.Token, context).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
            {
                // Only cancellations of the linked token reach here. Invalidation of the scope
                // reports Cancelled; anything else, including the caller's own token or the
                // timeout, reports DeadlineExceeded with the timed-out message.
                result = new SignalCollectionResult(
                     SignalsError.Canceled,
                     InvalidationToken.IsCancellationRequested
                         ? Grpc.Core.StatusCode.Cancelled
                         : Grpc.Core.StatusCode.DeadlineExceeded,
                     InvalidationToken.IsCancellationRequested
                         ? "Signal handling was canceled"
                        : "Signal handling timed out");
            }
            catch (Exception e) when (true)
            {
                // Any other exception, such as a payload that fails to decode or parse, becomes an
                // Unknown result carrying the full exception text, so callers get a result instead
                // of an exception for those.
                result = new SignalCollectionResult(
                    SignalsError.Unknown,
                    Grpc.Core.StatusCode.Unknown,
                    $"CollectSignalsInternalAsync {e:full}");
            }

            // Raised for every outcome, including canceled, timed-out and failed collections,
            // after the result is settled and before the latency is logged.
            SignalCollectionCompleted?.Invoke(this, new ReportSignalsResponseArgs(nonce, requestType, result));

            // The metric is the stopwatch tick count times 100, which equals nanoseconds when
            // Stopwatch.Frequency is 10,000,000. The other latency events in this class use the
            // same scaling.
            GetRecorderForAccount(context).LogInstantEventWithMetric(
                GetClientResponseLatencyEventCode(requestType),
                timer.ElapsedTicks * 100,
                CreateRecordDetails(nonce, context.UserId));

            return result;
        }

        /// <summary>
        /// Returns the account's recorder logger when an account scope for context.Email is active
        /// and yields a controller, and the global logger otherwise.
        /// </summary>
        private IRecorderLogger GetRecorderForAccount(SignalsContext context)
        {
            IAccountController account = null;

            // A null or empty email maps to an already invalidated scope, which skips the lookup
            // and falls back to the global logger.
            var accountScope = String.IsNullOrEmpty(context.Email)
                ? Scoped<IAccountController>.Invalidated
                : _accountsModule.GetAccountScope(context.Email);

            // Inactive scopes are not waited on; they use the global logger right away.
            if (accountScope.IsActive)
            {
                // If the scope is invalidated between the check and the call, the exception is
                // swallowed and account stays null. Other exceptions propagate to the caller.
                try
                {
                    // Blocks the calling thread until the scope runs the callback, capturing the
                    // controller into account.
                    WhenActive(accountScope).BlockingCall(s => account = s);
                }
                catch when (accountScope.IsInvalidated)
                {
                }
            }

            return account != null
                ? _recorderModule.GetAccountRecorderLogger(account)
                : _recorderModule.GlobalRecorderLogger;
        }

        /// <summary>
        /// Runs four stages in order: issue, extract, execute all zones, report. Issuance failure
        /// or cancellation returns early without reporting, and a report failure returns a
        /// Verification error carrying the server error.
        /// </summary>
        private async Task<SignalCollectionResult> CollectSignalsInternalAsync(
            string nonce,
            RequestType requestType,
            CancellationToken cancellationToken,
            SignalsContext context)
        {
            string accountName = context.Email;
            int userId = context.UserId;
            _log.Debug($"Starting collect for {requestType} request {nonce}",
                $" for account {accountName:PII} and userId {userId}.");

            var timer = Stopwatch.StartNew();

            // The issue call takes no cancellation token, so it runs to completion even if the
            // linked token fires meanwhile; cancellation is checked only after it returns.
            RpcResponseOrError<IssueSignalsResponse> issueSignalsResponse =
                await CallIssueSignalsAsync(nonce, requestType, context);
            // Resolved once here and reused for the issuance and report outcome events.
            var recorder = GetRecorderForAccount(context);

            if (!issueSignalsResponse.Ok)
            {
                _log.Warn($"Collect for {requestType} request {nonce} failed IssueSignals:",
                    $"{issueSignalsResponse.GetError()}");

                // The descriptor is the numeric RPC error code, so failures can be grouped by
                // code.
                recorder.LogInstantEventWithDescriptor(
                    BattlestarEventCode.EventCodeIssueSignalsFailure,
                    (int) issueSignalsResponse.GetError().ErrorCode,
                    CreateRecordDetails(nonce, userId));

                return new SignalCollectionResult(
                    SignalsError.Issuance, issueSignalsResponse.GetError());
            }

            recorder.LogInstantEvent(
                BattlestarEventCode.EventCodeIssueSignalsSuccessful,
                CreateRecordDetails(nonce, userId));

            var issueSignals = issueSignalsResponse.GetResponse();

            // Checked after the success event is logged, so a collection canceled here still
            // records that issuance succeeded.
            if (cancellationToken.IsCancellationRequested)
            {
                _log.Debug($"Collect for {requestType} request {nonce} cancelled during IssueSignals",
                    $"at {timer.ElapsedMilliseconds} ms");
                return new SignalCollectionResult(
                    SignalsError.Canceled,
                    Grpc.Core.StatusCode.Cancelled,
                    "Cancelled during IssueSignals");
            }

            // Must extract and interpret the contained payload for further processing
            Payload payload = ExtractPayload(issueSignals);
            // The challenges carry the payload's nonce, not the nonce passed in here, and the zone
            // runners match incoming signals against that payload nonce.
            IDictionary<Component, SecurityChallenge> challenges = ExtractChallenges(payload, userId);

            _log.Debug($"Got programs for {requestType} request {nonce} at {timer.ElapsedMilliseconds} ms");
            _log.Debug($"Request {nonce} has id {payload.ChallengeId}");

            // Every zone's task is started before any is awaited, so different zones run at the
            // same time while each zone stays serialized by its own lock.
            var challengeExecutions =
                new List<(Component component, Task<ChallengeResponseWithStatus> task)>();
            foreach (var (component, challenge) in challenges)
            {
                _log.Debug($"Requesting execution of program for {nonce} in {component}",
                    $"at {timer.ElapsedMilliseconds} ms");
                Task<ChallengeResponseWithStatus> task =
                    ExecuteChallengeProgramAsync(requestType, component, challenge, cancellationToken, context);
                challengeExecutions.Add((component, task));
            }

            var executionResults = new List<(Component component, ChallengeResponseWithStatus executionResult)>();
            // Awaited in the order started. A slow first zone delays noticing that a later zone
            // finished, but it does not delay that zone's execution.
            foreach (var (component, task) in challengeExecutions)
            {
                _log.Debug($"Waiting on program execution for {nonce} in {component}",
                    $"at {timer.ElapsedMilliseconds} ms");
                // These tasks report program failures as statuses, but the lock wait inside them
                // can throw OperationCanceledException, which propagates to CollectSignalsAsync.
                var result = await task;
                executionResults.Add((component, result));
                // On cancellation the results gathered so far are dropped and nothing is reported
                // to the server; tasks not yet awaited keep running.
                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Debug($"Collect for {requestType} request {nonce} cancelled during execution",
                        $"at {timer.ElapsedMilliseconds} ms");
                    return new SignalCollectionResult(
                        SignalsError.Canceled,
                        Grpc.Core.StatusCode.Cancelled,
                        "Cancelled during execution");
                }
            }

            _log.Debug($"Completed execution of all programs for {nonce} at {timer.ElapsedMilliseconds} ms");

            // Sends one status per zone, including Unavailable and Timeout outcomes, under the
            // challenge id from the payload.
            RpcResponseOrError<ReportSignalsResponse> reportSignals = await CallReportSignalsAsync(
                requestType, nonce, payload.ChallengeId, context, executionResults);

            _log.Debug(
                $"Finished collect for {requestType} request {nonce}",
                $"in {timer.ElapsedMilliseconds} ms.");

            // Only a successful report yields the server's response as the collection result.
            if (reportSignals.Ok)
            {
                recorder.LogInstantEvent(
                    BattlestarEventCode.EventCodeReportSignalsV2Successful,
                    CreateRecordDetails(nonce, userId));
                return new SignalCollectionResult(reportSignals.GetResponse());
            }

            recorder.LogInstantEventWithDescriptor(
                BattlestarEventCode.EventCodeReportSignalsV2Failure,
                (int) reportSignals.GetError().ErrorCode, CreateRecordDetails(nonce, userId));

            return new SignalCollectionResult(SignalsError.Verification, reportSignals.GetError());
        }

        /// <summary>
        /// Chooses the lock and runner for the zone and starts the run. Program failures and
        /// timeouts come back as statuses rather than exceptions. A component other than the three
        /// known ones gets an already completed Unavailable result without touching any lock.
        /// </summary>
        public Task<ChallengeResponseWithStatus> ExecuteChallengeProgramAsync(
            RequestType requestType,
            Component component,
            SecurityChallenge challenge,
            CancellationToken cancellationToken,
            SignalsContext context)
        {
            _log.Debug($"Requesting program execution in {component}");

            // This limit applies to each program separately; the operation timeout covers the
            // whole collection.
            var timeoutDuration = GetExecutionTimeout(requestType);
            return component switch
            {
                Component.Service => ExecuteChallengeProgramInternalAsync(
                    _serviceChallengeLock,
                    timeoutDuration,
                    cancellationToken,
                    requestType,
                    challenge,
                    context,
                    RunChallengeServiceAsync),
                Component.Emulator => ExecuteChallengeProgramInternalAsync(
                    _emulatorChallengeLock,
                    timeoutDuration,
                    cancellationToken,
                    requestType,
                    challenge,
                    context,
                    RunChallengeEmulatorAsync),
                Component.Android => ExecuteChallengeProgramInternalAsync(
                    _androidChallengeLock,
                    timeoutDuration,
                    cancellationToken,
                    requestType,
                    challenge,
                    context,
                    RunChallengeAndroidAsync),
                _ => Task.FromResult(new ChallengeResponseWithStatus()
                {
                    Status = ChallengeStatus.Unavailable,
                }),
            };
        }

        /// <summary>
        /// Holds the zone lock while the runner executes, and races the runner's task against a
        /// delay of executionTimeout. If the runner wins, its result is returned; if it throws, the
        /// result is ExecutionFailed. If the delay wins, or the token cancels the delay, the result
        /// is Timeout, and the lock stays held until the runner's task actually finishes.
        /// </summary>
        private static async Task<ChallengeResponseWithStatus> ExecuteChallengeProgramInternalAsync(
            SemaphoreSlim executionLock,
            TimeSpan executionTimeout,
            CancellationToken cancellationToken,
            RequestType requestType,
            SecurityChallenge challenge,
            SignalsContext context,
            ExecuteChallengeProgramInZoneDelegate runner)
        {
            // The lock wait throws if the token is canceled before the lock is free. That throw
            // happens outside try, so no release is owed in that case.
            _log.Debug($"Waiting to run program.");

            // Ensure only one program is running in the zone at a time.
            await executionLock.WaitAsync(cancellationToken);

            Task<ChallengeResponseWithStatus> task = null;
            try
            {
                // The runner is invoked inside try, so a synchronous throw while starting it also
                // becomes ExecutionFailed.
                task = runner(challenge, requestType, context);
                // A canceled token completes the delay as canceled rather than throwing, so
                // WhenAny returns the delay and the cancellation is reported as Timeout below.
                if (await Task.WhenAny(task, Task.Delay(executionTimeout, cancellationToken)) == task)
                {
                    var result = await task;
                    _log.Debug($"Finished running program.");
                    // Each exit path releases exactly once: here, in the catch, in the null guard,
                    // or in the continuation after a timeout.
                    executionLock.Release();
                    return result;
                }
            }
            catch (Exception e)
            {
                _log.Error($"An error occurred while executing the challenge program. {e:full}");
                executionLock.Release();
                return new ChallengeResponseWithStatus
                {
                    Status = ChallengeStatus.ExecutionFailed,
                };
            }

            // The continuation below needs a task to attach to; without one, the lock is released
            // here and the run counts as ExecutionFailed.
            if (task == null)
            {
                executionLock.Release();
                _log.Error($"Running program task failed to start.");
                return new ChallengeResponseWithStatus
                {
                    Status = ChallengeStatus.ExecutionFailed,
                };
            }

            // Release the lock once the task completes.
            task.ContinueWith(_ =>
            {
                // Runs whether the runner's task succeeds, faults or is canceled. A timed-out
                // program therefore keeps its zone locked until it ends, and the next program in
                // that zone waits until then.
                executionLock.Release();
                _log.Debug($"Finished running program after timeout.");
            });
            // Any late result is discarded; only the Timeout status is reported.
            return new ChallengeResponseWithStatus()
            {
                Status = ChallengeStatus.Timeout,
            };
        }

        /// <summary>
        /// Shared signature of the three zone runners, letting one locking and timeout wrapper
        /// serve all of them.
        /// </summary>
        private delegate Task<ChallengeResponseWithStatus> ExecuteChallengeProgramInZoneDelegate(
            SecurityChallenge challenge,
            RequestType requestType,
            SignalsContext context);

        /// <summary>
        /// Accepts a signal only if its nonce equals the challenge nonce by ordinal string
        /// comparison. An empty nonce and a different nonce each log a warning and record their own
        /// event, and the caller then ignores the signal and keeps waiting.
        /// </summary>
        private bool ValidateSecuritySignal(
            SecuritySignal securitySignal,
            Component component,
            string expectedNonce,
            SignalsContext context)
        {
            if (string.IsNullOrEmpty(securitySignal.Nonce))
            {
                _log.Warn($"Got unidentified {component} result (waiting for {expectedNonce})");
                GetRecorderForAccount(context).LogInstantEvent(
                    BattlestarEventCode.EventCodeBranchSecurityUnidentifiedSignalReceived,
                    CreateRecordDetails(expectedNonce, context.UserId));
                return false;
            }

            if (!securitySignal.Nonce.Equals(expectedNonce))
            {
                _log.Warn(
                    $"Got {component} result for wrong program",
                    $"({securitySignal.Nonce} not {expectedNonce})");
                GetRecorderForAccount(context).LogInstantEvent(
                    BattlestarEventCode.EventCodeBranchSecurityMismatchedSignalReceived,
                    CreateRecordDetails(expectedNonce, context.UserId));
                return false;
            }

            _log.Debug(
                $"Received program response ({securitySignal.Response.Length} bytes)",
                $"from {component} ({expectedNonce}).");
            return true;
        }

        /// <summary>
        /// Sends a program through the given controller once its scope is active.
        /// </summary>
        /// <param name="scopedController">Scope of the controller used to send the program.</param>
        /// <param name="sendMessage">A callback that uses a ready controller to send a program to an emulator VM.
        ///    The resulting program is not returned; the results arrive asynchronously later through a
        ///    security signal event.</param>
        /// <param name="zoneName">Name of the zone to be attempted, only for logging.</param>
        /// <returns>True if the message was sent successfully, or false if the send was refused or the
        ///    scope could not be entered.</returns>
        private async Task<bool> SendProgramToEmulatorAsync<TController>(
            Scoped<TController> scopedController,
            ScopedAsyncFunction<TController, bool> sendMessage,
            string zoneName)
        {
            try
            {
                _log.Debug($"About to run a program in {zoneName}");
                // Waits until the controller scope is active and then runs sendMessage with it; a
                // false return means the controller declined the program.
                var sent = await WhenActive(scopedController).AsyncReturn(sendMessage);
                if (!sent)
                {
                    _log.Info($"Refused to send program to {zoneName}.");
                }
                return sent;
            }
            catch (ScopeInvalidatedException e)
            {
                // ScopeInvalidatedException comes in two types either while attempting to become active
                // or after the request was sent. Log them differently for diagnostics.
                if (e.WasActive)
                {
                    _log.Info($"Emulator no longer runnable during attempt to send program to {zoneName}.");
                } 
                else
                {
                    _log.Info($"Unable to send program to {zoneName}; emulator is not runnable.");
                }
                return false;
            }
        }

        /// <summary>
        /// Subscribes a handler for Android signals, sends the challenge through the emulator-ready
        /// scope and waits for the first matching signal. A challenge that cannot be sent gives
        /// Unavailable, a missing signal gives Timeout, and a received signal is turned into a
        /// status by InterpretSecuritySignal.
        /// </summary>
        private async Task<ChallengeResponseWithStatus> RunChallengeAndroidAsync(
            SecurityChallenge challenge,
            RequestType requestType,
            SignalsContext context)
        {
            var timer = Stopwatch.StartNew();

            // Completed by the handler with the first valid signal; later valid signals fail
            // TrySetResult and are logged as duplicates.
            TaskCompletionSource<SecuritySignal> resultTcs = new TaskCompletionSource<SecuritySignal>();

            void ProcessAndroidSecuritySignal(object sender, SystemEventArgs<SecuritySignal> args)
            {
                // A missing user id on either side counts as 0. For example, a challenge for user
                // 10 ignores a signal carrying user 0 or no user at all, and keeps waiting.
                int expectedUserId = challenge.UserId?.Id ?? 0;
                int actualUserId = args.Data.UserId?.Id ?? 0;
                if (expectedUserId != actualUserId)
                {
                    _log.Warn($"Received signal for userId {actualUserId}",
                        $" while waiting for userId {expectedUserId}");
                    GetRecorderForAccount(context).LogInstantEvent(
                        BattlestarEventCode.EventCodeBranchSecurityMismatchedUserIdAndroidSignalReceived,
                        CreateRecordDetails(challenge.Nonce, expectedUserId));
                    return;
                }

                if (!ValidateSecuritySignal(
                        args.Data,
                        Component.Android,
                        challenge.Nonce,
                        context))
                {
                    return;
                }

                if (!resultTcs.TrySetResult(args.Data))
                {
                    _log.Warn($"Received duplicate Android result for ({challenge.Nonce})");
                }
            }

            // Subscribed before sending, so a signal arriving right after the send is not missed;
            // the finally block removes the handler on every path.
            _emulatorModule.AndroidSecuritySignalReceived += ProcessAndroidSecuritySignal;
            try
            {
                ChallengeResponseWithStatus responseWithStatus;
                if (!await SendProgramToEmulatorAsync(
                    _emulatorController.GetEmulatorReadyScope(),
                    (c, _) => c.SendSecurityChallengeToAndroidAsync(challenge),
                    "Android"))
                {
                    responseWithStatus = new ChallengeResponseWithStatus
                    {
                        Status = ChallengeStatus.Unavailable,
                    };
                }
                else
                {
                    _log.Debug($"Waiting for result from Android.");
                    // On timeout the method returns before the completion events, so timed-out
                    // runs record no per-zone latency here.
                    if (!await SignalArrivesInTimeAsync(resultTcs, requestType))
                    {
                        return new ChallengeResponseWithStatus
                        {
                            Status = ChallengeStatus.Timeout,
                        };
                    }
                    var result = await resultTcs.Task;
                    _log.Debug($"Received result from Android.");
                    responseWithStatus = InterpretSecuritySignal(result);
                }

                // Also runs for Unavailable, where ExecutionLatencyNs and ErrorCode are 0, so the
                // second metric equals the full elapsed time and no error event is logged.
                EmitEventsPostZoneChallengeCompletion(
                    requestType, Component.Android, challenge.Nonce, timer, responseWithStatus, context);
                return responseWithStatus;
            }
            finally
            {
                _emulatorModule.AndroidSecuritySignalReceived -= ProcessAndroidSecuritySignal;
            }
        }

        /// <summary>
        /// Same flow as the Android runner, but it listens for emulator signals, sends with
        /// SendSecurityChallengeToKiwiVmAsync and checks only the nonce, not the user id.
        /// </summary>
        private async Task<ChallengeResponseWithStatus> RunChallengeEmulatorAsync(
            SecurityChallenge challenge,
            RequestType requestType,
            SignalsContext context)
        {
            var timer = Stopwatch.StartNew();

            TaskCompletionSource<SecuritySignal> resultTcs = new TaskCompletionSource<SecuritySignal>();

            void ProcessEmulatorSecuritySignal(object sender, SystemEventArgs<SecuritySignal> args)
            {
                if (!ValidateSecuritySignal(
                    args.Data, Component.Emulator, challenge.Nonce, context))
                {
                    return;
                }

                if (!resultTcs.TrySetResult(args.Data))
                {
                    _log.Warn(
                        $"Received duplicate emulator result for ({challenge.Nonce})");
                }
            }

            _emulatorModule.EmulatorSecuritySignalReceived += ProcessEmulatorSecuritySignal;
            try
            {
                ChallengeResponseWithStatus responseWithStatus;
                if (!await SendProgramToEmulatorAsync(
                    _emulatorController.GetEmulatorReadyScope(),
                    (c, _) => c.SendSecurityChallengeToKiwiVmAsync(challenge),
                    "emulator"))
                {
                    responseWithStatus = new ChallengeResponseWithStatus
                    {
                        Status = ChallengeStatus.Unavailable,
                    };
                }
                else
                {
                    _log.Debug($"Waiting for result from emulator.");
                    if (!await SignalArrivesInTimeAsync(resultTcs, requestType))
                    {
                        return new ChallengeResponseWithStatus
                        {
                            Status = ChallengeStatus.Timeout,
                        };
                    }
                    var result = await resultTcs.Task;
                    _log.Debug($"Received result from emulator.");
                    responseWithStatus = InterpretSecuritySignal(result);
                }

                EmitEventsPostZoneChallengeCompletion(
                    requestType, Component.Emulator, challenge.Nonce, timer, responseWithStatus, context);
                return responseWithStatus;
            }
            finally
            {
                _emulatorModule.EmulatorSecuritySignalReceived -= ProcessEmulatorSecuritySignal;
            }
        }

        /// <summary>
        /// Waits for a zone's signal for at most the execution timeout, so the handler and the zone
        /// lock are not held forever when no signal arrives. False on timeout.
        /// </summary>
        private Task<bool> SignalArrivesInTimeAsync(
            TaskCompletionSource<SecuritySignal> resultTcs, RequestType requestType) =>
            resultTcs.Task.WaitAsync(GetExecutionTimeout(requestType), CancellationToken.None, Clock.Instance);

        /// <summary>
        /// Runs the challenge in the service itself: BeginGatherSignals starts it and
        /// SecuritySignalReceived delivers the output, which is matched by nonce only.
        /// </summary>
        private async Task<ChallengeResponseWithStatus> RunChallengeServiceAsync(
            SecurityChallenge challenge,
            RequestType requestType,
            SignalsContext context)
        {
            var timer = Stopwatch.StartNew();

            TaskCompletionSource<SecuritySignal> resultTcs = new TaskCompletionSource<SecuritySignal>();

            void ProcessServiceSecuritySignal(object sender, SecuritySignalArgs args)
            {
                if (!ValidateSecuritySignal(
                    args.Request, Component.Service, challenge.Nonce, context))
                {
                    return;
                }

                if (!resultTcs.TrySetResult(args.Request))
                {
                    _log.Warn($"Received duplicate service result for ({challenge.Nonce})");
                }
            }

            // Subscribed before BeginGatherSignals for the same reason as in the VM runners: a
            // signal raised during that call must already find the handler.
            _signalsRuntimeModule.SecuritySignalReceived += ProcessServiceSecuritySignal;
            try
            {
                _log.Debug($"About to run a program in the service.");
                // Unlike the VM zones, there is no availability check here. If no signal ever
                // comes, the execution timeout ends the wait for a result.
                _signalsRuntimeModule.BeginGatherSignals(challenge);

                _log.Debug($"Waiting for result from the service.");
                if (!await SignalArrivesInTimeAsync(resultTcs, requestType))
                {
                    return new ChallengeResponseWithStatus
                    {
                        Status = ChallengeStatus.Timeout,
                    };
                }
                var result = await resultTcs.Task;
                _log.Debug($"Received result from the service.");
                var responseWithStatus = InterpretSecuritySignal(result);
                EmitEventsPostZoneChallengeCompletion(
                    requestType, Component.Service, challenge.Nonce, timer, responseWithStatus, context);
                return responseWithStatus;
            }
            finally
            {
                _signalsRuntimeModule.SecuritySignalReceived -= ProcessServiceSecuritySignal;
            }
        }

        /// <summary>
        /// Builds the issuance request from the caller's nonce, client version, request type and
        /// release channel. It records issuance latency whether the returned response is ok or an
        /// error.
        /// </summary>
        private async Task<RpcResponseOrError<IssueSignalsResponse>> CallIssueSignalsAsync(
            string nonce,
            RequestType requestType,
            SignalsContext context)
        {
            var timer = Stopwatch.StartNew();
            var request = new IssueSignalsRequest
            {
                Nonce = Require.NotNull(nonce),
                ClientVersion = _clientVersion,
                RequestType = requestType,
                ReleaseChannel = _battlestarEnvironment.ReleaseChannel,
            };
            var response = await _signalsServerModule.IssueAndVerifySignalsAsync(request, context);
            GetRecorderForAccount(context).LogInstantEventWithMetric(
                GetIssueSignalLatencyEventCode(requestType),
                timer.ElapsedTicks * 100,
                CreateRecordDetails(nonce, context.UserId));
            return response;
        }

        /// <summary>
        /// Packs one result per zone into ZonedChallengeResponsesWithStatus, keyed by zone id. The
        /// server request is identified by challengeId; the nonce argument is used only for the
        /// latency event.
        /// </summary>
        private async Task<RpcResponseOrError<ReportSignalsResponse>> CallReportSignalsAsync(
            RequestType requestType,
            string nonce,
            string challengeId,
            SignalsContext context,
            IEnumerable<(Component component, ChallengeResponseWithStatus result)> executionResults)
        {
            var timer = Stopwatch.StartNew();

            var reportRequest = new ReportSignalsRequest
            {
                ChallengeId = challengeId,
                ClientVersion = _clientVersion,
                RequestType = requestType,
                ReleaseChannel = _battlestarEnvironment.ReleaseChannel,
            };
            foreach (var (component, result) in executionResults)
            {
                // Keys come from distinct components; the protobuf map's Add rejects a key that is
                // already present.
                reportRequest.ZonedChallengeResponsesWithStatus.Add(
                    component.ConvertComponentToZoneId(),
                    result);
            }

            var response = await _signalsServerModule.ReportSignalsAsync(reportRequest, context);
            GetRecorderForAccount(context).LogInstantEventWithMetric(
                GetReportSignalLatencyEventCode(requestType),
                timer.ElapsedTicks * 100,
                CreateRecordDetails(nonce, context.UserId));

            return response;
        }

        /// <summary>
        /// Prefers the raw protobuf bytes and decodes the Payload string as base64 only when those
        /// bytes are empty. A malformed base64 string or payload throws, which CollectSignalsAsync
        /// turns into an Unknown result.
        /// </summary>
        private static Payload ExtractPayload(IssueSignalsResponse issueSignals)
        {
            byte[] payloadBytes = issueSignals.PayloadProtoBytes.ToByteArray();
            // Legacy path while we are still sending the payload in base64 encoded string form.
            if (payloadBytes.Length == 0)
            {
                payloadBytes = Convert.FromBase64String(issueSignals.Payload);
            }

            return Payload.Parser.ParseFrom(payloadBytes);
        }

        /// <summary>
        /// Turns each zone entry into a challenge for the matching component, all sharing the
        /// payload nonce, the caller's user id and an output size of 64 * 1024 = 65,536.
        /// ToDictionary throws if two zone ids convert to the same component.
        /// </summary>
        private static IDictionary<Component, SecurityChallenge> ExtractChallenges(
            Payload payload, int userId)
        {
            return payload
                .ZonedChallengePrograms
                .Select(item => new
                {
                    Component = item.Key.ConvertZoneIdToComponent(),
                    SecurityChallenge = new SecurityChallenge
                    {
                        Nonce = payload.Nonce,
                        OutputSize = 64 * 1024,
                        Request = item.Value,
                        UserId = new AndroidUserId
                        {
                            Id = userId,
                        }
                    }
                })
                .ToDictionary(item => item.Component, item => item.SecurityChallenge);
        }

        // Converts the output of a challenge program into a response with status.
        private static ChallengeResponseWithStatus InterpretSecuritySignal(
            SecuritySignal result)
        {
            if (result is null)
            {
                _log.Error($"No result from execution");
                return new ChallengeResponseWithStatus()
                {
                    Status = ChallengeStatus.InternalError,
                };
            }

            // Status precedence: a nonzero StatusCode gives ExecutionFailed even when a response
            // is present, a zero code with an empty response gives ModuleMismatch, and anything
            // else is Ok. For example, code 0 with 12 response bytes is Ok, and code 3 with 12
            // bytes is ExecutionFailed.
            ChallengeStatus status = ChallengeStatus.Ok;
            if (result.StatusCode != 0)
            {
                status = ChallengeStatus.ExecutionFailed;
            }
            else if (result.Response.IsEmpty)
            {
                status = ChallengeStatus.ModuleMismatch;
            }

            // ErrorCode and latency are copied in every case, and the response bytes are sent as
            // base64 text.
            return new ChallengeResponseWithStatus()
            {
                Status = status,
                ErrorCode = result.StatusCode,
                ExecutionLatencyNs = result.ExecutionLatencyNs,
                ChallengeResponse = Convert.ToBase64String(result.Response.ToByteArray()),
            };
        }

        /// <summary>
        /// Static, so the static helpers above can log as well.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Active requests use ActiveExecutionTimeoutMs and every other type uses the passive
        /// value. For example, a flag of 2000 gives each program a 2-second limit.
        /// </summary>
        private TimeSpan GetExecutionTimeout(RequestType requestType)
        {
            return TimeSpan.FromMilliseconds(requestType == RequestType.Active
                ? _phenotypeFlagsController.Flags.SignalsFeature.ActiveExecutionTimeoutMs
                : _phenotypeFlagsController.Flags.SignalsFeature.PassiveExecutionTimeoutMs);
        }

        /// <summary>
        /// Same Active-or-passive choice as above, for the limit over a whole collection.
        /// </summary>
        private TimeSpan GetOperationTimeout(RequestType requestType)
        {
            return TimeSpan.FromMilliseconds(requestType == RequestType.Active
                ? _phenotypeFlagsController.Flags.SignalsFeature.ActiveOperationTimeoutMs
                : _phenotypeFlagsController.Flags.SignalsFeature.PassiveOperationTimeoutMs);
        }

        /// <summary>
        /// Ties each recorded event to the nonce and Android user id it concerns.
        /// </summary>
        private static RecordDetails CreateRecordDetails(string nonce, int userId)
        {
            return new RecordDetails
            {
                TsExecutionDetails = new TSExecutionDetails
                {
                    Nonce = nonce,
                    AndroidUserId = userId,
                }
            };
        }

        /// <summary>
        /// Starts a passive collection for the launching user with a fresh GUID nonce; a missing
        /// Android user id becomes 0. The task is handed to BackgroundOperations instead of being
        /// awaited, so the event handler returns at once.
        /// </summary>
        private void OnAppLaunched(object sender, IAppLaunchNotifier.AppLaunchInfo appLaunchInfo)
        {
            var nonce = Guid.NewGuid().ToString();
            var requestType = RequestType.Passive;
            var contextCopy = new SignalsContext
            {
                Email = appLaunchInfo.UserController.Email,
                UserId = appLaunchInfo.UserController.AndroidUserState.GetCurrentState().UserId?.Id ?? 0,
            };
            BackgroundOperations.Add(CollectSignalsAsync(nonce, requestType, contextCopy));
        }

        /// <summary>
        /// Starts a passive collection with a fresh nonce and the default context rather than a
        /// specific user's, again tracked by BackgroundOperations.
        /// </summary>
        private void ProcessSecurityTrigger(object sender, SystemEventArgs<SecurityTrigger> securityTriggerArgs)
        {
            BackgroundOperations.Add(CollectSignalsAsync(Guid.NewGuid().ToString(), RequestType.Passive));
        }

        /// <summary>
        /// Picks the event codes for the request type and zone, then logs the total elapsed time
        /// and the elapsed time minus the program's own reported execution latency. For example,
        /// 20,000 ticks give 2,000,000, and an ExecutionLatencyNs of 1,500,000 leaves 500,000 for
        /// the rest. An error event, with the code as descriptor and the execution latency as
        /// metric, is added only when ErrorCode is nonzero.
        /// </summary>
        private void EmitEventsPostZoneChallengeCompletion(
            RequestType requestType,
            Component component,
            string nonce,
            Stopwatch timer,
            ChallengeResponseWithStatus challengeResponseWithStatus,
            SignalsContext context)
        {
            BattlestarEventCode eventCode;
            BattlestarEventCode executionCode;
            BattlestarEventCode executionErrorCode;
            if (requestType == RequestType.Active)
            {
                if (component == Component.Service)
                {
                    eventCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsActiveZ3F;
                    executionCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsActiveZ3FExecutionLatency;
                    executionErrorCode = BattlestarEventCode.EventCodeActiveChallangeProgramErrorStatusZ3F;
                }
                else if (component == Component.Emulator)
                {
                    eventCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsActiveEmulator;
                    executionCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsActiveEmulatorExecutionLatency;
                    executionErrorCode = BattlestarEventCode
                        .EventCodeActiveChallangeProgramErrorStatusEmulator;
                }
                else if (component == Component.Android)
                {
                    eventCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsActiveAndroid;
                    executionCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsActiveAndroidExecutionLatency;
                    executionErrorCode = BattlestarEventCode.EventCodeActiveChallangeProgramErrorStatusAndroid;
                }
                else
                {
                    // Unknown codes are still logged below rather than skipped.
                    eventCode = BattlestarEventCode.Unknown;
                    executionErrorCode = BattlestarEventCode.Unknown;
                    executionCode = BattlestarEventCode.Unknown;
                }
            }
            else if (requestType == RequestType.Passive)
            {
                if (component == Component.Service)
                {
                    eventCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsPassiveZ3F;
                    executionCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsPassiveZ3FExecutionLatency;
                    executionErrorCode = BattlestarEventCode.EventCodePassiveChallangeProgramErrorStatusZ3F;
                }
                else if (component == Component.Emulator)
                {
                    eventCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsPassiveEmulator;
                    executionCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsPassiveEmulatorExecutionLatency;
                    executionErrorCode = BattlestarEventCode
                        .EventCodePassiveChallangeProgramErrorStatusEmulator;
                }
                else if (component == Component.Android)
                {
                    eventCode = BattlestarEventCode.EventCodeCompleteChallengeProgramsPassiveAndroid;
                    executionCode = BattlestarEventCode
                        .EventCodeCompleteChallengeProgramsPassiveAndroidExecutionLatency;
                    executionErrorCode = BattlestarEventCode.EventCodePassiveChallangeProgramErrorStatusAndroid;
                }
                else
                {
                    eventCode = BattlestarEventCode.Unknown;
                    executionErrorCode = BattlestarEventCode.Unknown;
                    executionCode = BattlestarEventCode.Unknown;
                }
            }
            else
            {
                // Request types other than Active and Passive have codes only for the service
                // zone; other zones log under Unknown.
                if (component == Component.Service)
                {
                    eventCode = BattlestarEventCode.EventCodeRunZ3FLocalChallengeProgram;
                    executionCode = BattlestarEventCode.EventCodeRunZ3FLocalChallengeProgramExecutionLatency;
                    executionErrorCode = BattlestarEventCode.EventCodeRunZ3FLocalChallengeProgramErrorStatus;
                }
                else
                {
                    eventCode = BattlestarEventCode.Unknown;
                    executionErrorCode = BattlestarEventCode.Unknown;
                    executionCode = BattlestarEventCode.Unknown;
                }
            }

            var recorder = GetRecorderForAccount(context);
            var recordDetails = CreateRecordDetails(nonce, context.UserId);
            recorder.LogInstantEventWithMetric(
                eventCode,
                timer.ElapsedTicks * 100,
                recordDetails);
            recorder.LogInstantEventWithMetric(
                executionCode,
                (timer.ElapsedTicks * 100) - challengeResponseWithStatus.ExecutionLatencyNs,
                recordDetails);
            if (challengeResponseWithStatus.ErrorCode != 0)
            {
                recorder.LogInstantEventWithDescriptorAndMetric(
                    executionErrorCode,
                    challengeResponseWithStatus.ErrorCode,
                    challengeResponseWithStatus.ExecutionLatencyNs,
                    recordDetails);
            }
        }
    }
}
