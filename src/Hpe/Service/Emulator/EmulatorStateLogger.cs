using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;
using Google.Protobuf.Collections;

using static System.FormattableString;

namespace Google.Hpe.Service.Emulator;

/// <summary>Logger for emulator status.</summary>
public sealed class EmulatorStateLogger
{
    /// <summary>A factory to create an instance of <see cref="EmulatorStateLogger"/>.</summary>
    public class Factory
    {
        /// <summary>Constructor.</summary>
        public Factory(IRecorderModule recorderModule, IClock clock)
        {
            _recorderModule = recorderModule;
            _clock = clock;
        }

        /// <summary>Creates an <see cref="EmulatorStateLogger"/>.</summary>
        public EmulatorStateLogger Create(IAsyncObservable<EmulatorState> emulatorStateRef)
        {
            return new EmulatorStateLogger(emulatorStateRef, _recorderModule, _clock);
        }

        private readonly IRecorderModule _recorderModule;
        private readonly IClock _clock;
    }

    [AutoFactory]
    internal EmulatorStateLogger(
        IAsyncObservable<EmulatorState> emulatorStateRef,
        [Injected] IRecorderModule recorderModule,
        [Injected] IClock clock)
    {
        _emulatorStateRef = Require.NotNull(emulatorStateRef);
        _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
        _clock = Require.NotNull(clock);
    }

    /// <summary>Starts observing the Emulator state and logging the state changes.</summary>
    /// <param name="invalidationToken">The task finishes when the cancellation is requested.</param>
    public void StartWork(CancellationToken invalidationToken)
    {
        // Task to log the state changes in case they can't be logged as events.
        _ = LogEmulatorStateAsync(invalidationToken);
        // Task to log the state as events, this is to get the same events with and without recorder.
        _ = RecordEmulatorStatesEventsAsync(invalidationToken);
    }

    /// <summary>Observes the Emulator states and logs the events.</summary>
    private async Task RecordEmulatorStatesEventsAsync(CancellationToken invalidationToken)
    {
        // This flag lives across iterations, so the ready time is recorded at most once per
        // Starting session and only if Starting was seen first.
        var logEmulatorReadyTime = false;
        await foreach (var (lastEmulatorState, emulatorState) in
            _emulatorStateRef.AllChangesAsync(invalidationToken))
        {
            // On the first change there is no previous state, so an empty EmulatorState stands in
            // and its StatusCase is never Starting or Running.
            UploadStateMetrics(lastEmulatorState ?? new(), emulatorState, ref logEmulatorReadyTime);
        }
    }

    /// <summary>Observes the Emulator states and logs them.</summary>
    /// <param name="invalidationToken">The task finishes when the cancellation is requested.</param>
    private async Task LogEmulatorStateAsync(CancellationToken invalidationToken)
    {
        await foreach (var (oldEmulatorState, emulatorState) in
            _emulatorStateRef.AllChangesOfAsync(
                SplitState,
                invalidationToken,
                new((_, _) => true)))
        {
            if (!Equals(oldEmulatorState.EmulatorState, emulatorState.EmulatorState))
            {
                _log.Info(Invariant(
                    $"Emulator state updated:{Environment.NewLine}{emulatorState.EmulatorState}"));
            }

            if (!Equals(oldEmulatorState.WindowState, emulatorState.WindowState))
            {
                _log.Info(Invariant(
                    $"EmulatorState.WindowState updated:{Environment.NewLine}{emulatorState.WindowState}"));
            }

            if (!Equals(oldEmulatorState.PcsState, emulatorState.PcsState))
            {
                _log.Info(Invariant(
                    $"EmulatorState.PcsState updated:{Environment.NewLine}{emulatorState.PcsState}"));
            }

            if (!Equals(oldEmulatorState.KiwiVmState, emulatorState.KiwiVmState))
            {
                _log.Info(Invariant(
                    $"EmulatorState.KiwiVmState updated:{Environment.NewLine}{emulatorState.KiwiVmState}"));
            }

            // AndroidUserState is currently not per AndroidUser and it changes several times.
            // Simply log whenever there is a change.
            var prevUsers = oldEmulatorState.AndroidUserStates;
            foreach (var (userId, user) in emulatorState.AndroidUserStates)
            {
                // A user id missing from the previous state, or with no previous map, is logged as
                // new; users that disappear are never logged.
                if (prevUsers is null || !prevUsers.TryGetValue(userId, out var previous) ||
                    !Equals(previous, user))
                {
                    _log.Info(Invariant(
                        $"EmulatorState.AndroidUserStates updated:{Environment.NewLine}{user}"));
                }
            }
        }
    }

    /// <summary>Writes emulator start, stop and health events.</summary>
    private void UploadStateMetrics(EmulatorState lastEmulatorState, EmulatorState emulatorState,
        ref bool logEmulatorReadyTime)
    {
        switch (emulatorState.StatusCase)
        {
            case EmulatorState.StatusOneofCase.Starting:
                // The flag is set only on entering Starting; repeated Starting updates keep the
                // session open without resetting anything.
                if (lastEmulatorState.StatusCase != EmulatorState.StatusOneofCase.Starting)
                {
                    // Started a new emulator session.
                    // Start tracking when the emulator is ready.
                    logEmulatorReadyTime = true;
                }

                break;

            case EmulatorState.StatusOneofCase.Running:
                // Emulator is health once all ADB connections are online.
                if (!IsEmulatorStartedSuccessfully(lastEmulatorState) &&
                    IsEmulatorStartedSuccessfully(emulatorState) &&
                    logEmulatorReadyTime)
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.Health);
                    // Written after the health event, so both belong to the same transition.
                    RecorderLoggerExtensions.LogInstantEventWithMetric(_recorderLogger,
                        BattlestarEventCode.BattlestarEventTimeMs,
                        _clock.UtcNow.ToUnixTimeMilliseconds() - emulatorState.Running.StartedTimestampMs);
                    logEmulatorReadyTime = false;
                }

                // The emulator isn't healthy, AndroidUsers are probably stuck starting or stopping.
                if (emulatorState.IsInUnhealthyStartState() && !lastEmulatorState.IsInUnhealthyStartState())
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.Unhealthy);
                }

                break;

            case EmulatorState.StatusOneofCase.Stopping:
                if (emulatorState.CouldNotStart())
                {
                    // 30001 and 30019 are mutually exclusive.
                    // if the emulator couldn't even start, log the instant
                    // event so that we know when API calls return with an error.
                    if (lastEmulatorState.StatusCase == EmulatorState.StatusOneofCase.Starting)
                    {
                        _recorderLogger.LogInstantEvent(BattlestarEventCode.Unhealthy);
                    }

                    // otherwise, log the stopping code.
                    else if (emulatorState.Stopping.StoppingReason == StoppingReason.UnknownError)
                    {
                        RecorderLoggerExtensions.LogInstantEventWithDescriptor(_recorderLogger,
                            BattlestarEventCode.BattlestarEventExitCode,
                            emulatorState.Stopping.ExitCode);
                    }
                }

                // The emulator starting is canceled, no need to track the ready state.
                logEmulatorReadyTime = false;
                break;
        }
    }

    /// <summary>
    ///     Checks if the emulator state shows a fully started Emulator.
    /// </summary>
    private bool IsEmulatorStartedSuccessfully(EmulatorState state)
    {
        return state.IsRunningHealthy() &&
               (state.WindowState?.IsHwndFound() ?? false) &&
               (state.SystemAndroidUserState() is not null and { PhoneskyReadinessState.DeviceId: > 0 }) &&
               (state.SystemAndroidUserState()?.RequiredPackagesRunning() ?? false) &&
               // Has any user with an account (either probably a player).
               state.AndroidUserStates.Values.Any(u => u.AndroidAccounts?.Accounts.Count > 0);
    }

    /// <summary>Splits <paramref name="originalState"/>.</summary>
    /// <param name="originalState">The state to split, may be null.</param>
    /// <returns>The emulator state without its sub-states, and each sub-state.</returns>
    private static StateParts SplitState(EmulatorState? originalState)
    {
        // A copy with every sub-state stripped, so the EmulatorState part compares equal only when
        // its own fields change; each sub-state is compared and logged on its own.
        var emulatorState = originalState is null ? null : new EmulatorState(originalState)
        {
            WindowState = null,
            PcsState = null,
            KiwiVmState = null,
        };
        // The user map is cleared on the copy, so a user change alone never counts as an emulator
        // state change.
        emulatorState?.AndroidUserStates.Clear();

        MapField<long, Google.Hpe.Service.V1.AndroidUserState> androidUserStates = new();
        if (originalState is not null)
        {
            // Users are copied into a fresh map, so a null original state yields an empty map and
            // the per-user loop runs zero times.
            androidUserStates.MergeFrom(originalState.AndroidUserStates);
        }

        return new(
            emulatorState!,
            originalState?.WindowState!,
            originalState?.PcsState!,
            originalState?.KiwiVmState!,
            androidUserStates!);
    }

    private record struct StateParts(
        EmulatorState EmulatorState,
        Google.Hpe.Service.KiwiEmulator.Window.EmulatorWindowState WindowState,
        Google.Hpe.Service.V1.PlayClientServiceState PcsState,
        Google.Hpe.Service.V1.KiwiVmState KiwiVmState,
        MapField<long, Google.Hpe.Service.V1.AndroidUserState> AndroidUserStates);

    private static readonly Play.Games.Logging.Logger _log =
        Play.Games.Logging.Logger.ForEnclosingType();

    private readonly IAsyncObservable<EmulatorState> _emulatorStateRef;
    private readonly IRecorderLogger _recorderLogger;
    private readonly IClock _clock;

    static EmulatorStateLogger()
    {
        EmulatorState.AddLogFormatHandler(_log);
    }
}
