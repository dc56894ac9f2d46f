/*
 * Keeps a shared EmulatorState observable in step with the lower-level KiwiEmulatorState stream,
 * and lets callers record a stop request. The constructor starts a background loop that takes each
 * source snapshot in turn until the invalidation token is cancelled. ObserveKiwiEmulatorState
 * opens an uncommitted mutation and copies only the fields that differ. It then applies transition
 * rules for the Starting, Running, Stopping and NotRunning statuses, and commits only when a
 * change was recorded, so observers are not notified of no-op updates.
 * UpdateEmulatorStateForStopping writes to the same observable from outside the stream.
 */
using Google.Play.Games.Logging;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Emulator;

/// <summary>
/// Central point for updating the emulator state.
/// </summary>
public class EmulatorStateMutator
{
    /// <summary>
    /// The observation task is started without being awaited, so the constructor returns at once
    /// while the loop keeps running until the token is cancelled or the stream ends.
    /// </summary>
    internal EmulatorStateMutator(IKiwiEmulatorModule kiwiEmulatorModule,
        MutableProtoObservable<EmulatorState> emulatorState,
        CancellationToken invalidationToken)
    {
        // The field must be assigned before the loop starts, because the first snapshot may be
        // handled synchronously before the constructor returns.
        _emulatorState = emulatorState.RequireNotNull();
        ObserveKiwiEmulatorStateAsync(kiwiEmulatorModule, invalidationToken);
    }

    private async Task ObserveKiwiEmulatorStateAsync(IKiwiEmulatorModule kiwiEmulatorModuleRef,
        CancellationToken cancellationToken)
    {
        // Snapshots are applied one at a time in arrival order; cancelling the token ends the
        // enumeration.
        await foreach (var srcState in kiwiEmulatorModuleRef.ObservableKiwiEmulatorState.AllChangesAsync(
                           cancellationToken))
        {
            ObserveKiwiEmulatorState(srcState);
        }
    }

    private void ObserveKiwiEmulatorState(KiwiEmulatorState srcState)
    {
        // The mutation starts uncommitted; the flag is set from stateChanged at the end, so
        // disposal publishes only when some field really changed.
        using var mutation = _emulatorState.Mutate(out var emulatorState, shouldCommit: false);

        var stateChanged = false;

        // The user map is replaced wholesale rather than merged, so users missing from the source
        // are dropped here too.
        if (!Equals(srcState.AndroidUserStates, emulatorState.AndroidUserStates))
        {
            emulatorState.AndroidUserStates.Clear();
            emulatorState.AndroidUserStates.Add(srcState.AndroidUserStates);
            stateChanged = true;
        }

        if (!Equals(srcState.WindowState, emulatorState.WindowState))
        {
            emulatorState.WindowState = srcState.WindowState;
            stateChanged = true;
        }

        if (!Equals(srcState.KiwiVmState, emulatorState.KiwiVmState))
        {
            emulatorState.KiwiVmState = srcState.KiwiVmState;
            stateChanged = true;
        }

        // The GPU is copied only when the source has one, so a source without a selection leaves
        // the last known GPU in place.
        if (srcState.HasSelectedGpu())
        {
            if (!emulatorState.HasSelectedGpu() || !emulatorState.SelectedGpu.Equals(srcState.SelectedGpu))
            {
                emulatorState.SelectedGpu = srcState.SelectedGpu;
                stateChanged = true;
            }
        }

        // Default refresh rate is not tied to the emulator state, so always update it.
        if (emulatorState.DefaultRefreshRateHz != srcState.DefaultRefreshRateHz)
        {
            emulatorState.DefaultRefreshRateHz = srcState.DefaultRefreshRateHz;
            stateChanged = true;
        }

        switch (srcState.StatusCase)
        {
            case KiwiEmulatorState.StatusOneofCase.Starting:
                // Only stateChanged if there is a state transition or session info has changed.
                if (emulatorState.IsNotRunning() || !Equals(emulatorState.Starting?.SessionInfo,
                        srcState.Starting.SessionInfo))
                {
                    // Assigning Starting switches the status oneof. From Running or Stopping,
                    // Starting?.SessionInfo is null, so any non-null source session info also
                    // leads here.
                    emulatorState.Starting = new Starting()
                    {
                        SessionInfo = srcState.Starting.SessionInfo
                    };
                    stateChanged = true;
                }
                break;

            case KiwiEmulatorState.StatusOneofCase.Running:
                // The |= keeps changes already recorded by the field checks above.
                stateChanged |= UpdateRunningState(srcState, emulatorState);

                // If boot progress is less than 100 and we have session info from firstlight, update the boot progress.
                if (emulatorState.BootProgress < 100
                    && emulatorState.Running.SessionInfo != null)
                {
                    // Progress only moves forward: a lower computed value is ignored, and it drops
                    // back only to 0 in UpdateEmulatorStateToNotRunning.
                    var latestBootProgress = ComputeBootProgress(emulatorState);
                    if (latestBootProgress > emulatorState.BootProgress)
                    {
                        emulatorState.BootProgress = latestBootProgress;
                        stateChanged = true;
                    }
                }
                break;

            case KiwiEmulatorState.StatusOneofCase.Stopping:
                // Leaving Starting or Running always records Stopping; from NotRunning a Stopping
                // source is ignored.
                var shouldUpdateStopping = emulatorState.IsStarting() || emulatorState.IsRunning();

                // The emulator is already stopping, but we need to check if the state has changed.
                if (!shouldUpdateStopping && emulatorState.IsStopping())
                {
                    shouldUpdateStopping = 
                        emulatorState.Stopping.StoppingReason != srcState.Stopping.StoppingReason
                        || emulatorState.Stopping.LastKnownHealthStatus !=
                        srcState.Stopping.LastKnownHealthStatus
                        || !Equals(emulatorState.Stopping.SessionInfo, srcState.Stopping.SessionInfo);
                }
                if (shouldUpdateStopping)
                {
                    // ExitCode is copied but not compared above, so a change in exit code alone
                    // does not publish.
                    emulatorState.Stopping = new Stopping()
                    {
                        ExitCode = srcState.Stopping.ExitCode,
                        StoppingReason = srcState.Stopping.StoppingReason,
                        LastKnownHealthStatus = srcState.Stopping.LastKnownHealthStatus,
                        SessionInfo = srcState.Stopping.SessionInfo
                    };
                    stateChanged = true;
                }
                break;

            case KiwiEmulatorState.StatusOneofCase.NotRunning:
                // The emulator is currently stopping so we need to update the state to not running.
                if (emulatorState.Stopping != null)
                {
                    // Only a Stopping state moves to NotRunning; a Starting or Running state that
                    // sees NotRunning is left as it is.
                    UpdateEmulatorStateToNotRunning(srcState, emulatorState);
                    stateChanged = true;
                }
                break;

            default:
                // Field changes found before the switch are still committed for an unknown status.
                _log.Warn($"Emulator implementation in unknown state: {srcState.StatusCase}");
                break;
        }

        mutation.SetShouldCommit(stateChanged);
    }

    /// <summary>
    /// Returns true if any Running field or shared host/guest field changed. HealthStatus is copied
    /// on a transition, when leaving NotReady, when entering a failure, or when Suspended changes;
    /// a move between two other non-failure statuses is otherwise not copied.
    /// </summary>
    private bool UpdateRunningState(KiwiEmulatorState srcState, EmulatorState state)
    {
        var stateChanged = false;
        // Only stateChanged if there is a state transition, if HealthStatus has changed from NotReady or to a
        // failure, or if Suspended has changed.
        if (state.IsStarting()
            || ((state.Running?.HealthStatus == HealthStatus.NotReady || EmulatorState.IsFailure(srcState.Running.HealthStatus))
                && state.Running?.HealthStatus != srcState.Running.HealthStatus)
            || state.Running?.Suspended != srcState.Running.Suspended)
        {
            // When state is not Running, Running?.Suspended is null and differs from the source's
            // bool, so every non-Running state enters this block and gets a fresh Running.
            if (!state.IsRunning())
            {
                state.Running = new();
            }

            state.Running.HealthStatus = srcState.Running.HealthStatus;
            state.Running.StartedTimestampMs = srcState.Running.StartedTimestampMs;
            state.Running.Suspended = srcState.Running.Suspended;
            state.Running.SessionInfo = srcState.Running.SessionInfo;

            stateChanged = true;
        }

        // Running is always set here, since a non-Running state always takes the block above.
        if (!Equals(state.Running.SessionInfo, srcState.Running.SessionInfo))
        {
            state.Running.SessionInfo = srcState.Running.SessionInfo;
            stateChanged = true;
        }

        if (!Equals(state.Running.LaunchConfig, srcState.Running.LaunchConfig))
        {
            state.Running.LaunchConfig = srcState.Running.LaunchConfig;
            stateChanged = true;
        }

        if (!Equals(srcState.Host, state.Host))
        {
            state.Host = srcState.Host;
            stateChanged = true;
        }

        if (!Equals(srcState.Guest, state.Guest))
        {
            state.Guest = srcState.Guest;
            stateChanged = true;
        }

        if (!Equals(srcState.GuestAcpi, state.GuestAcpi))
        {
            state.GuestAcpi = srcState.GuestAcpi;
            stateChanged = true;
        }

        // Note that we do not call state.clearPcsState(), as it is abandoned at explicit reset,
        // and latest values are used to restore window size and position at the next start.
        if (srcState.PcsState != null || state.PcsState != null)
        {
            // A non-null PcsState on either side counts as a change even when the values are
            // equal, so every such snapshot commits.
            state.PcsState = srcState.PcsState;
            stateChanged = true;
        }

        // Only reflect latest refresh rate. Otherwise, it can corrupt desired refresh rate.
        if (srcState.Running.RefreshRate != state.Running.RefreshRate)
        {
            state.Running.RefreshRate = srcState.Running.RefreshRate;
            stateChanged = true;
        }

        return stateChanged;
    }

    /// <summary>
    /// Keeps the source's PcsState, Guest and Host, and resets BootProgress so the next start
    /// counts from zero.
    /// </summary>
    private void UpdateEmulatorStateToNotRunning(KiwiEmulatorState kiwiEmulatorState, EmulatorState emulatorState)
    {
        emulatorState.NotRunning = new NotRunning();
        emulatorState.PcsState = kiwiEmulatorState.PcsState;
        emulatorState.Guest = kiwiEmulatorState.Guest;
        emulatorState.Host = kiwiEmulatorState.Host;
        emulatorState.BootProgress = 0;
    }

    /// <summary>
    /// Only a Starting or Running state is moved to Stopping. From Stopping or NotRunning, both
    /// Running and Starting are null, so the method leaves the state unchanged. SessionInfo is
    /// taken from Starting first, then from Running.
    /// </summary>
    public void UpdateEmulatorStateForStopping(Stopping.Types.StoppingReason stoppingReason)
    {
        using var mutation = _emulatorState.Mutate(out var emulatorState);

        if (stoppingReason == Stopping.Types.StoppingReason.FocusLost
            && emulatorState.IsStopping()
            && emulatorState.Stopping.StoppingReason != stoppingReason)
        {
            _log.Info("Emulator is already stopping so nothing to update.");
            return;
        }

        if (emulatorState.Running == null 
            && emulatorState.Starting == null)
        {
            // Nothing to stop, so the mutation is told not to commit.
            mutation.SetShouldCommit(false);
            return;
        }

        emulatorState.Stopping = new Stopping()
        {
            StoppingReason = stoppingReason,
            LastKnownHealthStatus = emulatorState.Running?.HealthStatus ?? HealthStatus.Unknown,
            SessionInfo = emulatorState.Starting?.SessionInfo ?? emulatorState.Running?.SessionInfo,
        };
    }

    /// <summary>
    /// Worked example: guest not connected, AndroidBootProgress 40, normal launch gives 5 +
    /// (int)(40 × 0.75) = 35, and a renderer switch gives 5 + 26 = 31. A connected guest with no
    /// system user or device id gives 80 (or 70). If no user has accounts the result is 90, and
    /// otherwise 100.
    /// </summary>
    private static int ComputeBootProgress(EmulatorState state)
    {
        if (state.Guest != KiwiEmulatorState.Types.ConnectionStatus.Connected)
        {
            // Min caps the Android progress at 100, so this branch never exceeds 5 + 75.
            return MinimumRunningBootProgress + (int)(System.Math.Min(state.Running.SessionInfo.AndroidBootProgress, 100)
                                                      * GetAndroidBootProgressMultiplier(state));
        }

        // Without a system user state or its device id, report the full Android boot share.
        if (state.SystemAndroidUserState() == null
            || state.SystemAndroidUserState()?.PhoneskyReadinessState?.DeviceId == 0)
        {
            return MinimumRunningBootProgress + (int) (100 * GetAndroidBootProgressMultiplier(state));
        }

        // If no user has an account signed in, stop short of full progress.
        if (state.AndroidUserStates.Values.All(u => u.AndroidAccounts?.Accounts.Count == 0))
        {
            return NoAccountSignedInBootProgress;
        }

        return 100;
    }

    private static double GetAndroidBootProgressMultiplier(EmulatorState state)
    {
        // If emulator launch is renderer switch, we should use the renderer switch multiplier instead of the default multiplier.
        if (state.Running.SessionInfo.LaunchType == EmulatorSessionInfo.Types.EmulatorLaunchType.RendererSwitch)
        {
            // Renderer-switch launches use the smaller share, 0.65 rather than 0.75.
            return InitialAndroidBootProgressMultiplier;
        }
        return SignedInAndroidBootProgressMultiplier;
    }

    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// The shared state; every write in this class goes through Mutate.
    /// </summary>
    private readonly MutableProtoObservable<EmulatorState> _emulatorState;
    
    // If INITIAL_ANDROID_BOOT_PROGRESS_MULTIPLIER or the signed in multiplier is modifieded, need to modify progress bards in download_dialog.html in installer
    private const int MinimumRunningBootProgress = 5;
    private const double InitialAndroidBootProgressMultiplier = 0.65;
    /// <summary>
    /// With the base 5, Android boot alone fills up to 70 or 80, below
    /// NoAccountSignedInBootProgress and 100.
    /// </summary>
    private const double SignedInAndroidBootProgressMultiplier = 0.75;
    private const int NoAccountSignedInBootProgress = 90;
}
