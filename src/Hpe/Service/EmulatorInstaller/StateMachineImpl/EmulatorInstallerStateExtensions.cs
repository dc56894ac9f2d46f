/*
 * Guards and applies stage changes on the emulator installer's state observable. Each TransitionTo
 * method reads the current stage and checks the pair against a fixed table in
 * RequireValidTransition, which throws InvalidOperationException for any pair not listed. If the
 * check passes, the method commits a fresh state that carries only the new stage. The two progress
 * updaters work differently: they edit the current Downloading or Installing message in place
 * inside a mutation scope, and they report whether any value actually changed. IsBusy classifies a
 * state as in progress.
 */
using System;
using Google.Play.Games.Observables;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.EmulatorInstaller.StateMachineImpl;

/// <summary>
/// Contains helper methods to aid in transitioning between the stages of <see cref="EmulatorInstallerState"/>.</summary>
public static class EmulatorInstallerStateExtensions
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// The table gives Installed no outgoing arm, and the first two arms block the wildcards, so
    /// Installed is terminal. Idle has no arm to itself, so Idle can be entered only once from
    /// None. Canceled can move only to Failed or Canceled through the wildcard arms.
    /// </summary>
    private static void RequireValidTransition(
        EmulatorInstallerState.StageOneofCase currentStage,
        EmulatorInstallerState.StageOneofCase targetStage)
    {
        _log.Debug($"Attempting transition from '{currentStage}' to '{targetStage}'");

        // Arms are tried top to bottom, so the two Installed exclusions must stay above the
        // wildcard Failed and Canceled arms. For example, Installed to Failed matches the first
        // arm and gives false, while Downloading to Failed reaches the wildcard arm and gives
        // true.
        var isValidTransition = (currentStage, targetStage) switch
        {
            // Installed cannot transition to Failed or Canceled.
            (EmulatorInstallerState.StageOneofCase.Installed, EmulatorInstallerState.StageOneofCase.Failed) => false,
            (EmulatorInstallerState.StageOneofCase.Installed, EmulatorInstallerState.StageOneofCase.Canceled) => false,

            // Any other state can transition to Failed or Canceled.
            (_, EmulatorInstallerState.StageOneofCase.Failed) => true,
            (_, EmulatorInstallerState.StageOneofCase.Canceled) => true,

            // None -> Idle
            (EmulatorInstallerState.StageOneofCase.None, EmulatorInstallerState.StageOneofCase.Idle) => true,

            // Idle -> RequireConsent | WaitingForNativeGame | Pending | Installed | Canceled
            (EmulatorInstallerState.StageOneofCase.Idle, EmulatorInstallerState.StageOneofCase.RequireConsent) => true,
            (EmulatorInstallerState.StageOneofCase.Idle, EmulatorInstallerState.StageOneofCase.WaitingForNativeGame) =>
                true,
            (EmulatorInstallerState.StageOneofCase.Idle, EmulatorInstallerState.StageOneofCase.Pending) => true,
            (EmulatorInstallerState.StageOneofCase.Idle, EmulatorInstallerState.StageOneofCase.Installed) => true,

            // RequireConsent -> Pending
            (EmulatorInstallerState.StageOneofCase.RequireConsent, EmulatorInstallerState.StageOneofCase.Pending) => true,

            // WaitingForNativeGame -> RequireConsent | Pending
            (EmulatorInstallerState.StageOneofCase.WaitingForNativeGame, EmulatorInstallerState.StageOneofCase.RequireConsent) =>
                true,
            (EmulatorInstallerState.StageOneofCase.WaitingForNativeGame, EmulatorInstallerState.StageOneofCase.Pending) =>
                true,

            // Failed -> WaitingForNativeGame | RequireConsent | Pending
            (EmulatorInstallerState.StageOneofCase.Failed, EmulatorInstallerState.StageOneofCase.WaitingForNativeGame) =>
                true,
            (EmulatorInstallerState.StageOneofCase.Failed, EmulatorInstallerState.StageOneofCase.RequireConsent) => true,
            (EmulatorInstallerState.StageOneofCase.Failed, EmulatorInstallerState.StageOneofCase.Pending) => true,

            // Pending -> Downloading | Installing | Installed
            (EmulatorInstallerState.StageOneofCase.Pending, EmulatorInstallerState.StageOneofCase.Downloading) => true,
            (EmulatorInstallerState.StageOneofCase.Pending, EmulatorInstallerState.StageOneofCase.Installing) => true,
            (EmulatorInstallerState.StageOneofCase.Pending, EmulatorInstallerState.StageOneofCase.Installed) => true,

            // Downloading -> Downloading (Progress report) | Installing | Installed
            (EmulatorInstallerState.StageOneofCase.Downloading, EmulatorInstallerState.StageOneofCase.Downloading) => true,
            (EmulatorInstallerState.StageOneofCase.Downloading, EmulatorInstallerState.StageOneofCase.Installing) => true,
            (EmulatorInstallerState.StageOneofCase.Downloading, EmulatorInstallerState.StageOneofCase.Installed) => true,

            // Installing -> Installing (Progress report) | Installed
            (EmulatorInstallerState.StageOneofCase.Installing, EmulatorInstallerState.StageOneofCase.Installing) =>
                true,
            (EmulatorInstallerState.StageOneofCase.Installing, EmulatorInstallerState.StageOneofCase.Installed) => true,

            _ => false,
        };

        // The check runs before any Commit in the callers, so a rejected pair throws before the
        // state is touched.
        if (!isValidTransition)
        {
            throw new InvalidOperationException(
                $"Invalid state transition. Cannot transition from '{currentStage}' to '{targetStage}'");
        }
    }

    public static void TransitionToIdle(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Idle);
        // Each transition builds a brand-new state object, so data from the previous stage, such
        // as download byte counts or a failure reason, does not carry over.
        obs.Commit(new EmulatorInstallerState { Idle = new EmulatorInstallerState.Types.Idle() });
    }

    public static void TransitionToRequireConsent(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.RequireConsent);
        obs.Commit(new EmulatorInstallerState { RequireConsent = new EmulatorInstallerState.Types.RequireConsent() });
    }

    public static void TransitionToWaitingForNativeGame(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        RequireValidTransition(
            obs.GetCurrentState().StageCase,
            EmulatorInstallerState.StageOneofCase.WaitingForNativeGame);
        obs.Commit(
            new EmulatorInstallerState { WaitingForNativeGame = new EmulatorInstallerState.Types.WaitingForNativeGame() });
    }

    public static void TransitionToPending(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Pending);
        obs.Commit(new EmulatorInstallerState { Pending = new EmulatorInstallerState.Types.Pending() });
    }

    public static void TransitionToDownloading(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        // Downloading to Downloading passes the table, but it commits a new Downloading with
        // zeroed counters. UpdateDownloadingProgress keeps the stage and changes only the counts.
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Downloading);
        obs.Commit(new EmulatorInstallerState { Downloading = new EmulatorInstallerState.Types.Downloading() });
    }

    public static void TransitionToInstalling(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Installing);
        obs.Commit(new EmulatorInstallerState { Installing = new EmulatorInstallerState.Types.Installing() });
    }

    /// <summary>
    /// After this commit, every other transition throws, because Installed is terminal in the
    /// table.
    /// </summary>
    public static void TransitionToInstalled(this MutableProtoObservable<EmulatorInstallerState> obs,
        bool restartRequired)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Installed);
        obs.Commit(new EmulatorInstallerState
            { Installed = new EmulatorInstallerState.Types.Installed { RestartRequired = restartRequired } });
    }

    /// <summary>
    /// When no reason is passed, reason is the enum's zero value. AdditionalCode is assigned only
    /// when a value is supplied; a null leaves the field unassigned.
    /// </summary>
    public static void TransitionToFailed(this MutableProtoObservable<EmulatorInstallerState> obs,
        EmulatorInstallerState.Types.Failed.Types.FailedReason reason = default, long? additionalCode = null)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Failed);

        var failedState = new EmulatorInstallerState.Types.Failed { Reason = reason };
        if (additionalCode.HasValue)
        {
            failedState.AdditionalCode = additionalCode.Value;
        }

        obs.Commit(new EmulatorInstallerState { Failed = failedState });
    }

    public static void TransitionToCanceled(this MutableProtoObservable<EmulatorInstallerState> obs)
    {
        RequireValidTransition(obs.GetCurrentState().StageCase, EmulatorInstallerState.StageOneofCase.Canceled);
        obs.Commit(new EmulatorInstallerState { Canceled = new EmulatorInstallerState.Types.Canceled() });
    }

    /// <summary>
    /// Edits the counters of the current Downloading stage rather than committing a new state, and
    /// throws when the stage is anything else.
    /// </summary>
    public static void UpdateDownloadingProgress(
        this MutableProtoObservable<EmulatorInstallerState> obs, long bytesDownloaded, long totalBytesToDownload)
    {
        // Mutate hands out the current state as current. The using declaration disposes the
        // mutation when the method exits, including through the throw below.
        using var mutation = obs.Mutate(out var current);

        if (current.StageCase != EmulatorInstallerState.StageOneofCase.Downloading)
        {
            throw new InvalidOperationException(
                $"Cannot update download progress from state '{current.StageCase}'.");
        }

        // Each comparison runs before its write, so it sees the stored value, and the flag ends
        // true if either counter differs. Example: with 100 of 500 stored, a call with 100 and 600
        // gives false and then true, so the flag is true.
        var shouldCommit = current.Downloading.BytesDownloaded != bytesDownloaded;
        current.Downloading.BytesDownloaded = bytesDownloaded;

        shouldCommit |= current.Downloading.TotalBytesToDownload != totalBytesToDownload;
        current.Downloading.TotalBytesToDownload = totalBytesToDownload;

        // Both fields are already written at this point; the flag only tells the scope whether
        // anything differed from what was stored.
        mutation.SetShouldCommit(shouldCommit);
    }

    /// <summary>
    /// Follows the same pattern as the download updater but has a single field, and it throws
    /// unless the stage is Installing.
    /// </summary>
    public static void UpdateInstallingProgress(this MutableProtoObservable<EmulatorInstallerState> obs, int installProgress)
    {
        using var mutation = obs.Mutate(out var current);

        if (current.StageCase != EmulatorInstallerState.StageOneofCase.Installing)
        {
            throw new InvalidOperationException(
                $"Cannot update install progress from state '{current.StageCase}'.");
        }

        // The comparison comes before the write. Reporting 40 when 40 is stored gives false; 55
        // after 40 gives true.
        var shouldCommit = current.Installing.InstallProgress != installProgress;
        current.Installing.InstallProgress = installProgress;

        mutation.SetShouldCommit(shouldCommit);
    }

    /// <summary>
    /// Only Pending, Downloading and Installing count as busy. Every other stage case, including
    /// None, Failed and Installed, returns false.
    /// </summary>
    public static bool IsBusy(this EmulatorInstallerState state) => state.StageCase is
            EmulatorInstallerState.StageOneofCase.Pending
            or EmulatorInstallerState.StageOneofCase.Downloading
            or EmulatorInstallerState.StageOneofCase.Installing;
}
