/*
 * Runs the emulator process through repeated ready scopes. Each scope is built only after a
 * StartEmulatorAsync call; it waits for earlier stops to finish and for the state to show not
 * running, then starts the emulator and hands the success flag back to the caller. Start requests
 * travel through a published completion source whose result is itself a completion source for the
 * boolean outcome. While a scope is active its health is watched, and the scope is invalidated on
 * unhealthy, stopping or not-running states. Stop tasks are chained in one field, so the next
 * start and this scope's own invalidation wait for all pending stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Utils.AutoFactory;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using static Google.Play.Games.Observables.StandardSubscriptionMethods;

namespace Google.Hpe.Service.Emulator
{
    public class EmulatorProcessController : Scope, IEmulatorProcessControllerTestInterface
    {
        /// <summary>
        /// Projection of EmulatorState that the health loop compares; record struct value equality
        /// makes two states equal when these three fields match, and RunningUnhealthyStatus is null
        /// unless the state reports running but unhealthy.
        /// </summary>
        private record struct EmulatorHealth(HealthStatus? RunningUnhealthyStatus, Stopping StoppingState, NotRunning NotRunningState)
        {
            internal static EmulatorHealth FromEmulatorState(EmulatorState state) =>
                new EmulatorHealth
                {
                    RunningUnhealthyStatus = state.IsRunningUnhealthy() ? state.Running.HealthStatus : null,
                    StoppingState = state.Stopping,
                    NotRunningState = state.NotRunning
                };
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
        private readonly EmulatorReadyController.Factory _emulatorReadyControllerFactory;
        private readonly IAsyncObservable<EmulatorState> _emulatorState;
        private readonly EmulatorStateMutator _emulatorStateMutator;
        private readonly RepeatScopeSupplier<Scoped<IEmulatorReadyController>> _emulatorReadyScopeSupplier;
        /// <summary>
        /// Replaced by each WaitForStartEmulatorAsyncCallAsync call; its result is set once, by the
        /// first StartEmulatorAsync caller, to the source that will carry that start's success.
        /// </summary>
        private volatile TaskCompletionSource<TaskCompletionSource<bool>> _startEmulatorCalledSource;
        private volatile IKiwiEmulatorController _kiwiEmulatorController;
        /// <summary>
        /// Set before a requested stop and cleared just before each start, so the health loop exits
        /// instead of treating a requested stop as an unexpected one.
        /// </summary>
        private volatile bool _stoppingInitiated;
        /// <summary>
        /// Chain of stop tasks not yet known to be finished; the next start waits on it, and so
        /// does OnInvalidatedAsync.
        /// </summary>
        private volatile Task _previousEmulatorStopTask = Task.CompletedTask;

        [AutoFactory]
        private EmulatorProcessController(
            [Injected] EmulatorReadyController.Factory emulatorReadyControllerFactory,
            IKiwiEmulatorModule kiwiEmulatorModule,
            IAsyncObservable<EmulatorState> emulatorState,
            EmulatorStateMutator emulatorStateMutator)
        {
            _emulatorReadyControllerFactory = Require.NotNull(emulatorReadyControllerFactory);
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            _emulatorState = Require.NotNull(emulatorState);
            _emulatorStateMutator = Require.NotNull(emulatorStateMutator);
            // Each new ready scope becomes available only after WaitForStartEmulatorAsyncCallAsync
            // completes, which happens once a StartEmulatorAsync call fills the published source.
            _emulatorReadyScopeSupplier = Repeatedly(BuildEmulatorReadyScope)
                .EachAvailableAfter(WaitForStartEmulatorAsyncCallAsync)
                .Greedily();

            // Holds only if building the supplier already ran WaitForStartEmulatorAsyncCallAsync,
            // the one place this field is assigned; otherwise the first StartEmulatorAsync would
            // read a null source.
            Check.NotNull(_startEmulatorCalledSource);
        }

        protected override async Task OnActivatingAsync()
        {
            // The controller field is only assigned here; before this, StopKiwiEmulatorAsync
            // issues no stop and yields false.
            _kiwiEmulatorController = await AddGuardiansAsync(_kiwiEmulatorModule.Controller);
        }

        /// <summary>
        /// Publishes a fresh start-request source before waiting on it, so StartEmulatorAsync calls
        /// from this point on complete this source and unblock the next scope.
        /// </summary>
        private Task WaitForStartEmulatorAsyncCallAsync(IScope ignoredPreviousScope, CancellationToken cancellationToken)
        {
            var source = new TaskCompletionSource<TaskCompletionSource<bool>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _startEmulatorCalledSource = source;
            return source.WaitAsOwnerAsync(cancellationToken);
        }

        public async Task<bool> StartEmulatorAsync()
        {
            if (await AllowStartEmulatorAndWaitForResultAsync())
            {
                return true;
            } else
            {
                _log.Warn($"unable to start the emulator.");
                return false;
            }
        }

        private async Task<bool> AllowStartEmulatorAndWaitForResultAsync()
        {
            // Snapshot so the completion check and TrySetResult act on the same source even if a
            // new one is published meanwhile.
            var source = _startEmulatorCalledSource;
            if (!source.Task.IsCompleted)
            {
                var newSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only one caller wins. With two concurrent calls, the first sets newSource and
                // waits on it; the second fails TrySetResult and falls through to await that same
                // inner source, so both get the one start result.
                if (source.TrySetResult(newSource))
                {
                    return await newSource.WaitAsOwnerAsync(InvalidationToken);
                }
            }
            // Also reached when an earlier call already filled the source; this then returns that
            // start's outcome without starting again.
            return await (await source.Task).Task;
        }

        private BuiltScopedEntity<IEmulatorReadyController> BuildEmulatorReadyScope(IScope ignoredPreviousScope)
        {
            // Both snapshots are taken when the scope is built, tying it to the start request and
            // stop chain current at that moment rather than to later replacements.
            var startEmulatorCalledSource = _startEmulatorCalledSource;
            var previousEmulatorStopTask = _previousEmulatorStopTask;
            // The ready controller is created, and the start routine must finish before the scope
            // provides it; an exception from that routine aborts the scope.
            var emulatorReadyScope = WhenActive().Hosting(() => _emulatorReadyControllerFactory.Create(_kiwiEmulatorModule))
                .After((_, cancellationToken) => StartEmulatorOrInvalidateEmulatorReadyScopeAsync(
                    startEmulatorCalledSource, previousEmulatorStopTask, cancellationToken))
                .BlockingProvide<IEmulatorReadyController>(emulatorReadyController => emulatorReadyController);

            // Health watching is tied to this scope becoming active, so it runs only after the
            // start routine succeeded.
            WhenActive(emulatorReadyScope)
                .AsyncCall(_ => ObserveEmulatorHealthAsync(emulatorReadyScope));

            return emulatorReadyScope;
        }

        private async Task StartEmulatorOrInvalidateEmulatorReadyScopeAsync(
            TaskCompletionSource<TaskCompletionSource<bool>> startEmulatorCalledSource,
            Task previousEmulatorStopTask,
            CancellationToken cancellationToken)
        {
            // wait until the last emulator process has stopped
            await previousEmulatorStopTask.WaitAsync(cancellationToken);
            // Both waits are needed: the chained task covers stops issued through this class, and
            // the state check covers the process actually reporting not running.
            await _emulatorState.WaitUntil(s => s.IsNotRunning(), cancellationToken);

            if (!startEmulatorCalledSource.Task.IsCompleted)
            {
                _log.Debug($"Waiting for StartEmulatorAsync call");
            }

            var startEmulatorResultSource = await startEmulatorCalledSource.Task;
            _log.Debug($"Starting emulator");
            // Cleared before starting, so a stop requested during an earlier run does not silence
            // health watching for this one.
            _stoppingInitiated = false;
            EmulatorStartResult startResult = await _kiwiEmulatorController.StartAsync();
            var success = startResult.IsSuccess();
            // Reported to the waiting StartEmulatorAsync caller before the throw, so a failed
            // start returns false instead of leaving the caller waiting.
            startEmulatorResultSource.TrySetResult(success);
            if (!success)
            {
                _log.Warn($"unable to start emulator ({startResult.Failure.Reason}),",
                    $"invalidating the pending EmulatorReadyScope.");
                // Aborting invalidates this pending scope with the failure reason, so it never
                // becomes ready.
                throw new ScopeOperationAbortedException
                {
                    InvalidationReason = new EmulatorStoppingReason(startResult.Failure.Reason)
                };
            }
        }

        public Scoped<IEmulatorReadyController> GetEmulatorReadyScope() =>
            _emulatorReadyScopeSupplier.GetCurrentScope();

        public Task<bool> StopEmulatorAsync(StoppingReason stoppingReason)
        {
            // Set first so the health loop, seeing the stopping state this call causes, returns
            // instead of invalidating again with a different reason.
            _stoppingInitiated = true;
            var stopKiwiEmulatorTask = StopKiwiEmulatorAsync(stoppingReason);
            // The stop task is already chained by this point, so a scope built after this
            // invalidation waits for it before starting.
            _emulatorReadyScopeSupplier.InvalidateCurrentScope(new EmulatorStoppingReason(stoppingReason));
            return stopKiwiEmulatorTask;
        }

        private Task<bool> StopKiwiEmulatorAsync(StoppingReason stoppingReason)
        {
            _emulatorStateMutator.UpdateEmulatorStateForStopping(stoppingReason);
            // Before OnActivatingAsync sets the controller, no stop is issued and the result is
            // false.
            var newEmulatorStopTask = _kiwiEmulatorController?.StopAsync(stoppingReason)
                    ?? Task.FromResult(false);
            CombineEmulatorStopTasks(newEmulatorStopTask);
            return newEmulatorStopTask;

        }

        private void CombineEmulatorStopTasks(Task newEmulatorStopTask)
        {
            var previousEmulatorStopTask = _previousEmulatorStopTask;
            // Example: with stop A still running and stop B issued, the field becomes WhenAll(A,
            // B); once A has finished, B alone replaces it, which keeps the chain from growing.
            _previousEmulatorStopTask = previousEmulatorStopTask.IsCompleted ? newEmulatorStopTask : Task.WhenAll(previousEmulatorStopTask, newEmulatorStopTask);
        }

        private async Task ObserveEmulatorHealthAsync(BuiltScopedEntity<IEmulatorReadyController> emulatorReadyScope)
        {
            // Loops over changes in the three-field projection until the scope's invalidation
            // token cancels.
            await foreach (EmulatorHealth newEmulatorHealth in AllChangesOfAsync(_emulatorState,
                EmulatorHealth.FromEmulatorState, emulatorReadyScope.InvalidationToken))
            {
                // A requested stop owns the invalidation, so the loop leaves without acting.
                if (_stoppingInitiated)
                {
                    return;
                }
                if (newEmulatorHealth.RunningUnhealthyStatus is { } unhealthyStatus
                    && unhealthyStatus != HealthStatus.Healthy)
                {
                    _log.Info($"Stopping emulator due to unhealthy state: [{newEmulatorHealth.RunningUnhealthyStatus}]");
                    try
                    {
                        // The stop task is not awaited, so the catch only sees a cancellation
                        // thrown while the call is being made.
                        StopKiwiEmulatorAsync(StoppingReason.HealthFailure);
                    }
                    catch (OperationCanceledException)
                    {
                        _log.Error($"unable to stop emulator as module has been disposed (should never happen).");
                    }
                    emulatorReadyScope.Invalidate(new EmulatorStoppingReason(
                        StoppingReason.HealthFailure, newEmulatorHealth.RunningUnhealthyStatus.Value));

                    return;
                }

                if (newEmulatorHealth.StoppingState is { } stoppingState && !_stoppingInitiated)
                {
                    _log.Debug($"Detected emulator stopping; invalidating ready scope");

                    // A stop begun elsewhere is chained, so the next start waits for it as well.
                    CombineEmulatorStopTasks(_kiwiEmulatorController.GetCurrentStoppingTask());

                    emulatorReadyScope.Invalidate(EmulatorStoppingReason.FromEmulatorStoppingState(stoppingState));
                    return;
                }
                if (newEmulatorHealth.NotRunningState is not null
                    && _kiwiEmulatorModule.ObservableKiwiEmulatorState.GetCurrentState().NotRunning is { } notRunning)
                {
                    _log.Info($"Detected emulator no longer running; invalidating ready scope retroactively");
                    var healthStatus = notRunning.LastKnownHealthStatus;
                    // Example: a last known status of Healthy or Unrecognized gives Unspecified;
                    // any other status gives HealthFailure.
                    var result = healthStatus is HealthStatus.Healthy or HealthStatus.Unrecognized
                        ? StoppingReason.Unspecified
                        : StoppingReason.HealthFailure;

                    emulatorReadyScope.Invalidate(new EmulatorStoppingReason(result, healthStatus));
                    return;
                }
            }
        }

        /// <summary>
        /// This scope's invalidation finishes only after every chained stop task completes; the
        /// dependent task passed in is not awaited.
        /// </summary>
        protected override Task OnInvalidatedAsync(Task dependentInvalidationTask) =>
            _previousEmulatorStopTask;

        public Task WaitUntilEmulatorReadyScopeAvailableAsync(CancellationToken cancellationToken) =>
            _emulatorReadyScopeSupplier.WaitUntilAvailableAsync(cancellationToken);

        /// <summary>
        /// Builds controllers through the private constructor, combining the injected
        /// ready-controller factory with per-emulator arguments.
        /// </summary>
        public class Factory
        {
            private readonly EmulatorReadyController.Factory _emulatorReadyControllerFactory;

            public Factory(EmulatorReadyController.Factory emulatorReadyControllerFactory)
            {
                _emulatorReadyControllerFactory = emulatorReadyControllerFactory;
            }

            public EmulatorProcessController Create(IKiwiEmulatorModule kiwiEmulatorModule,
                IAsyncObservable<EmulatorState> emulatorState,
                EmulatorStateMutator emulatorStateMutator) =>
                    new EmulatorProcessController(_emulatorReadyControllerFactory,
                        kiwiEmulatorModule, emulatorState, emulatorStateMutator);
        }
    }
}
