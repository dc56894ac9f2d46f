/*
 * Keeps at most one pending reset-purchase-auth-settings request for an Android user in an
 * observable proto state, sends it to the emulator when the user's ready scope is active, and
 * settles it when the emulator reports a result. A new submission replaces the stored request and
 * gives it a fresh id and an attempt count of zero. Each send first increments that count inside a
 * state mutation. Results are matched by user and request id: success clears the request, and
 * failure either schedules a delayed retry through the retry policy or aborts and clears it. A
 * background loop resends the stored request each time the ready scope becomes active, and Dispose
 * cancels retries still waiting.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Protobuf;
using System;
using System.Threading;
using System.Threading.Tasks;
using EmulatorStates = Google.Hpe.Service.Emulator.PersistentRequestState;
using ResetPurchaseAuthSettingsRequest = Google.Hpe.Service.V1.ResetPurchaseAuthSettingsRequest;
using ResetPurchaseAuthSettingsResult = Google.Hpe.Service.V1.ResetPurchaseAuthSettingsResult;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// Wraps persistent requests to the emulator.
    ///
    /// This class:
    ///
    /// - stores requests to disk
    /// - when it's possible to send requests, attempts to do so
    /// - reschedules requests if the emulator explictly tells us it needs a retry, up to
    ///   a maximum number of retries
    ///
    /// NOTE that this class may be used from a number of independent threads.
    ///
    /// This class is thread safe.
    /// </summary>
    public sealed class PersistentRequests : ScopeHosted
    {
        /// <summary>
        /// Cancelled in Dispose and passed to every scheduled retry, so a retry still waiting on
        /// its delay ends instead of sending after disposal.
        /// </summary>
        private readonly CancellationTokenSource _disposeCancellationTokenSource =
            new CancellationTokenSource();

        private readonly AndroidUserToken _userToken;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IDataStore _dataStore;
        /// <summary>
        /// Supplies request ids and defaults to NextId. Result matching relies on successive
        /// requests getting different ids.
        /// </summary>
        private readonly Func<long> _idGenerator;

        /// <summary>
        /// Holds the single pending request. Writes go through Mutate, whose callback returns
        /// whether the change is committed.
        /// </summary>
        private readonly MutableProtoObservable<PendingRequests> _pendingRequestsState;
        /// <summary>
        /// Decides whether a failed request may be retried and runs the delayed retry. Defaults to
        /// DefaultRetryPolicy.
        /// </summary>
        private readonly IRetryPolicy _retryPolicy;

        // The Android user controller. Wrapping it as a scope allows us to independently manage its
        // lifetime.
        private readonly IAndroidUserController _androidUserController;
        private readonly Scoped<IAndroidUserController> _androidUserScope;

        /// <summary>
        /// The true setting makes the formatter include fields at their default values, so logs
        /// show, for example, an attempt count of 0.
        /// </summary>
        private readonly JsonFormatter _jsonFormatter;

        /// <summary>
        /// Backing counter for NextId. It starts at 0, so the first generated id is 1.
        /// </summary>
        private long _nextRequestId;

        /// <summary>
        /// Indicates a trigger for a recorded game event.
        /// </summary>
        private enum EventDescriptor : long
        {
            ResetPurchaseAuthSettings = 2
        }

        internal PersistentRequests(
            AndroidUserToken userToken,
            IEmulatorModule emulatorModule,
            IRecorderLogger recorderLogger,
            IDataStore dataStore,
            IAndroidUserController androidUserController,
            MutableProtoObservable<PendingRequests> pendingRequestsState,
            Func<long> idGenerator = null,
            IRetryPolicy retryPolicy = null)
            : base(null)
        {
            _userToken = userToken;
            _emulatorModule = Require.NotNull(emulatorModule);
            _recorderLogger = Require.NotNull(recorderLogger);
            _dataStore = Require.NotNull(dataStore);
            _androidUserController = androidUserController;
            _pendingRequestsState = Require.NotNull(pendingRequestsState);
            _idGenerator = idGenerator ?? NextId;
            _retryPolicy = retryPolicy ?? new DefaultRetryPolicy();

            _androidUserScope = _androidUserController.AsScopedController;

            _jsonFormatter = new JsonFormatter(new JsonFormatter.Settings(true));

            // Results reach HandleResetPurchaseAuthSettingsResult through this event until Dispose
            // unsubscribes.
            _emulatorModule.ResetPurchaseAuthSettingsResultReceived
                += HandleResetPurchaseAuthSettingsResult;

            ResetExistingRequests();
            // Not awaited: the loop keeps running for as long as the host scope is active.
            MonitorSendingReadinessAsync();
        }

        /// <summary>
        /// Prepares a request restored from persisted state for a fresh round. It gets a new id
        /// from this instance's generator and its attempt count restarts at 0, so a result carrying
        /// an older id will not match it.
        /// </summary>
        private void ResetExistingRequests()
        {
            using var mutation = _pendingRequestsState.Mutate(out PendingRequests state);
            if (state.ResetPurchaseAuthSettingsRequest != null)
            {
                LogResetPurchaseAuthSettingsEvent(
                    BattlestarEventCode.ClientPersistentRequestRestored);
                state.ResetPurchaseAuthSettingsRequest.RequestId = _idGenerator();
                state.ResetPurchaseAuthSettingsRequest.Attempts = 0;
            }
            else
            {
                // Nothing changed, so the mutation is told not to commit when it is disposed at
                // the end of the method.
                mutation.SetShouldCommit(false);
            }
        }

        /// <summary>
        /// Stores the request as the pending one, replacing any earlier one, and then tries to send
        /// it at once. If the user is not ready, the readiness loop sends it later.
        /// </summary>
        public async Task ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request)
        {
            _log.Info($"Received {nameof(ResetPurchaseAuthSettingsRequest)}");

            LogResetPurchaseAuthSettingsEvent(BattlestarEventCode.ClientPersistentRequestSaved);

            // Clone to avoid concurrent mutation by the caller, which could cause torn reads.
            var requestWithId = request.Clone();

            // Returning true commits the replacement, so the request is stored before any send
            // attempt.
            _pendingRequestsState.Mutate(state =>
            {
                if (state.ResetPurchaseAuthSettingsRequest != null)
                {
                    _log.Info(
                        $"Replacing existing {nameof(ResetPurchaseAuthSettingsRequest)}",
                        $"{_jsonFormatter.Format(state.ResetPurchaseAuthSettingsRequest)}");
                    // A result for the replaced request no longer matches by id and is ignored by
                    // the result handler.
                    LogResetPurchaseAuthSettingsEvent(
                        BattlestarEventCode.ClientPersistentRequestReplaced);
                }

                requestWithId.RequestId = _idGenerator();
                requestWithId.Attempts = 0;
                state.ResetPurchaseAuthSettingsRequest = requestWithId;

                return true;
            });

            await MaybeAttemptResetPurchaseAuthSettingsAsync(requestWithId);
        }

        /// <summary>
        /// Sends only if the user is ready and the request still equals the stored one by value;
        /// protobuf equality covers every field, including id and attempt count. The count is
        /// incremented and committed before sending, so a result handled later sees a count that
        /// includes this send. Send failures are logged, not rethrown.
        /// </summary>
        private async Task MaybeAttemptResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request)
        {
            // Only attempt if we can actually send.
            if (!await IsReadyToSendAsync())
            {
                _log.Info($"Cannot send {nameof(ResetPurchaseAuthSettingsRequest)} now");
                return;
            }

            // Count the attempt and store it, but only if the request is still the pending one.
            var sendIt = false;
            _pendingRequestsState.Mutate(state =>
            {
                // A mismatch means the request was replaced or resolved in the meantime, so this
                // attempt is dropped without committing.
                if (request.Equals(state.ResetPurchaseAuthSettingsRequest))
                {
                    // Mutates the passed request object itself, then stores it.
                    ++request.Attempts;
                    state.ResetPurchaseAuthSettingsRequest = request;
                    sendIt = true;
                    return true;
                }
                else
                {
                    return false;
                }
            });

            if (!sendIt)
            {
                return;
            }

            var wasSent = false;
            try
            {
                await SendRequestToEmulatorAsync(request);
                wasSent = true;
            }
            catch (Exception e)
            {
                // No retry is scheduled here. The request stays stored and can be sent again when
                // the readiness loop next sees the user ready.
                _log.Warn($"Failed to send request to the emulator: {e.Message}.");
            }
            finally
            {
                _log.Info(
                    $"{nameof(ResetPurchaseAuthSettingsRequest)} with request ID",
                    $"{request.RequestId}{(wasSent ? " " : " not ")}sent");
            }
        }

        /// <summary>
        /// Matches an emulator result to the stored request. A result is ignored if it is for
        /// another Android user, if no request is stored, or if its id differs from the stored one.
        /// Success clears the request. A failure the policy can still retry keeps the request and
        /// schedules another attempt. Any other failure logs an abort and clears it.
        /// </summary>
        private void HandleResetPurchaseAuthSettingsResult(
            object sender,
            AndroidUserEventArgs<ResetPurchaseAuthSettingsResult> args)
        {
            _log.Info($"Received {nameof(ResetPurchaseAuthSettingsResult)} {_jsonFormatter.Format(args.Data)}");

            // Compares against the current user's id. A null user id makes any non-null event id
            // unequal.
            if (args.AndroidUserId !=
                _androidUserController.AndroidUserState.GetCurrentState().UserId?.Id)
            {
                return;
            }

            ResetPurchaseAuthSettingsRequest rescheduleRequest = null;

            _pendingRequestsState.Mutate(state =>
            {
                if (state.ResetPurchaseAuthSettingsRequest == null)
                {
                    return false;
                }

                if (args.Data.RequestId != state.ResetPurchaseAuthSettingsRequest.RequestId)
                {
                    return false;
                }

                LogResetPurchaseAuthSettingsEventWithMetric(
                    args.Data.IsSuccess
                        ? BattlestarEventCode.ClientPersistentRequestCompleted
                        : BattlestarEventCode.ClientPersistentRequestFailed,
                    state.ResetPurchaseAuthSettingsRequest);

                if (!args.Data.IsSuccess)
                {
                    // With the default policy, a failure reported at attempt counts 1 to 5 is
                    // retried, and one reported at count 6 is aborted.
                    if (_retryPolicy.CanRetry(state.ResetPurchaseAuthSettingsRequest.Attempts))
                    {
                        // Captured for scheduling after the mutation. Returning false leaves the
                        // stored request and its attempt count as they are.
                        rescheduleRequest = state.ResetPurchaseAuthSettingsRequest;
                        return false;
                    }

                    _log.Info(
                        $"Aborting {nameof(ResetPurchaseAuthSettingsRequest)}",
                        $"{_jsonFormatter.Format(state.ResetPurchaseAuthSettingsRequest)}");
                    LogResetPurchaseAuthSettingsEventWithMetric(
                        BattlestarEventCode.ClientPersistentRequestAborted,
                        state.ResetPurchaseAuthSettingsRequest);
                }

                state.ResetPurchaseAuthSettingsRequest = null;

                if (_userToken == AndroidUsersConstants.SystemUserToken)
                {
                    // For the system user token, an empty EmulatorStates is also saved to the data
                    // store. The save is not awaited.
                    _dataStore.SaveAsync(new EmulatorStates());
                }

                return true;
            });

            if (rescheduleRequest != null)
            {
                _log.Info(
                    $"Scheduling retry for {nameof(ResetPurchaseAuthSettingsRequest)}:",
                    $"{_jsonFormatter.Format(rescheduleRequest)}");
                LogResetPurchaseAuthSettingsEventWithMetric(
                    BattlestarEventCode.ClientPersistentRequestRetry,
                    rescheduleRequest);

                // Not awaited, so the handler returns at once. After the delay, the same object is
                // sent only if it still equals the stored request.
                _retryPolicy.ScheduleAsync(
                    async () => await MaybeAttemptResetPurchaseAuthSettingsAsync(rescheduleRequest),
                    _disposeCancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Unsubscribing first stops new results from scheduling retries. Cancelling then ends
        /// retries already waiting on their delay.
        /// </summary>
        public void Dispose()
        {
            _emulatorModule.ResetPurchaseAuthSettingsResultReceived -=
                HandleResetPurchaseAuthSettingsResult;
            _disposeCancellationTokenSource.Cancel();

            _pendingRequestsState.ReturnControlToParent(ReturnControlMode.Default, null);
        }

        private long NextId()
        {
            // Atomic, so concurrent callers never receive the same id.
            return Interlocked.Increment(ref _nextRequestId);
        }

        /// <summary>
        /// Called by the readiness loop each time the ready scope activates. The send is started
        /// without awaiting, so the loop can go on to wait for invalidation.
        /// </summary>
        private void OnReadyToSend()
        {
            _log.Info($"Requests are now sendable");

            var state = _pendingRequestsState.GetCurrentState();
            if (state.ResetPurchaseAuthSettingsRequest != null)
            {
                _ = MaybeAttemptResetPurchaseAuthSettingsAsync(state.ResetPurchaseAuthSettingsRequest);
            }
        }

        private void LogResetPurchaseAuthSettingsEvent(BattlestarEventCode eventCode)
        {
            _recorderLogger.LogInstantEventWithDescriptor(
                eventCode,
                (long)EventDescriptor.ResetPurchaseAuthSettings);
        }

        /// <summary>
        /// Records the event with the request's attempt count as its metric value.
        /// </summary>
        private void LogResetPurchaseAuthSettingsEventWithMetric(
            BattlestarEventCode eventCode,
            ResetPurchaseAuthSettingsRequest request)
        {
            _recorderLogger.LogInstantEvent(
                eventCode,
                new RecordDetails
                {
                    MetricValue = request.Attempts,
                    EventDescriptor = (long)EventDescriptor.ResetPurchaseAuthSettings
                });
        }

        private static readonly Logger _log =
            Logger.ForEnclosingType();

        /// <summary>
        /// Loops while the host scope is active. It waits for the Android user ready scope, sends
        /// any pending request once that scope activates, then waits for the scope to end before
        /// starting over. Cancellation during any wait is swallowed, and the loop re-checks whether
        /// the host is still active.
        /// </summary>
        private async Task MonitorSendingReadinessAsync()
        {
            await HostScope.WaitForActivationAsync();

            while (HostScope.IsActive)
            {
                try
                {
                    var controllerReadyScope = await WaitForAndroidUserReadyScopeAsync();
                    await controllerReadyScope.WaitForActivationAsync();
                    OnReadyToSend();
                    await controllerReadyScope.WaitForInvalidationAsync();
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Waits until the controller can provide a ready scope and returns it. The caller awaits
        /// its activation.
        /// </summary>
        private async Task<Scoped<IAndroidUserReadyController>> WaitForAndroidUserReadyScopeAsync()
        {
            return await WhenActive(_androidUserScope).AsyncReturn(async (c, ct) =>
            {
                await c.WaitUntilAndroidUserReadyScopeAvailableAsync(ct);
                return c.WhenAndroidUserReady();
            });
        }

        /// <summary>
        /// The result is the IsActive value of the scope that IfAndroidUserReady returns when this
        /// runs.
        /// </summary>
        private async Task<bool> IsReadyToSendAsync()
        {
            return (await WhenActive(_androidUserScope).BlockingReturn(
                c => c.IfAndroidUserReady())).IsActive;
        }

        /// <summary>
        /// Exceptions from either step propagate to MaybeAttemptResetPurchaseAuthSettingsAsync,
        /// which logs them.
        /// </summary>
        private async Task SendRequestToEmulatorAsync(ResetPurchaseAuthSettingsRequest request)
        {
            var readyScope = await WhenActive(_androidUserScope).BlockingReturn(
                c => c.WhenAndroidUserReady());
            // The cast reaches the internal interface that exposes the send call.
            await WhenActive(readyScope).AsyncCall(
                (c, _) => ((IAndroidUserReadyControllerInternal)c)
                    .ResetPurchaseAuthSettingsAsync(request));
        }

        /// <summary>
        /// Handle retries for requests to the emulator.
        /// </summary>
        internal interface IRetryPolicy
        {
            /// <summary>
            /// Schedules an async operation to attempt to retry the given task.
            /// </summary>
            Task ScheduleAsync(
                Func<Task> taskFactory,
                CancellationToken cancellationToken);

            /// <summary>
            /// Receives the stored attempt count of a request whose latest result was a failure.
            /// </summary>
            bool CanRetry(int numAttempts);
        }

        /// <summary>
        /// Allows a retry while fewer than six attempts have been counted, and runs each retry
        /// after a fixed delay.
        /// </summary>
        private sealed class DefaultRetryPolicy : IRetryPolicy
        {
            private const int MaxAttempts = 6;

            // Wait 10 seconds before retrying.
            private static readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(10);

            public async Task ScheduleAsync(
                Func<Task> taskFactory,
                CancellationToken cancellationToken)
            {
                // Delay until the retry.
                await Task.Delay(_retryDelay, cancellationToken).ConfigureAwait(false);

                // Run the task if we haven't been cancelled.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // If cancellation comes during the delay, Task.Delay throws instead, so the
                    // task is never run.
                    await taskFactory().ConfigureAwait(false);
                }
            }

            public bool CanRetry(int numAttempts)
            {
                return numAttempts < MaxAttempts;
            }
        }
    }
}
