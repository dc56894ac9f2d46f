/*
 * Runs a full-variant emulator install through the update service and mirrors its progress into a
 * shared installer state, recording an event for each request, success and failure.
 * RunInstallAsync checks for an available version and then runs the update for that version, while
 * CheckAndResumeExistingInstallAsync attaches to an update already in progress. Both pass the
 * streamed update states through ExecuteAndGetSummaryAsync, which maps each state onto downloading
 * or installing progress and returns the final exit code and the latest version seen.
 * MarkAsInstalledOrFailed then decides the outcome from that exit code and from the staged and
 * current variants read from the environment. Cancellation is rethrown, and any other exception
 * becomes a failure keyed by its HResult.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.OmahaUpdate;
using Google.Play.Games.Service.Recorder.API;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Service.EmulatorInstaller.StateMachineImpl;

/// <summary>
/// Handles the downloading and installing of the emulator installer through the Omaha service.
/// </summary>
public class OmahaInstallHandler : IOmahaInstallHandler
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Shared installer state. SyncState takes its SyncRoot lock while it reads the current stage
    /// and transitions.
    /// </summary>
    private readonly MutableProtoObservable<EmulatorInstallerState> _state;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IOmahaUpdateService _omahaUpdateService;
    private readonly IRecorderLogger _recorderLogger;

    public OmahaInstallHandler(
        MutableProtoObservable<EmulatorInstallerState> state,
        IBattlestarEnvironment battlestarEnvironment,
        IOmahaUpdateService omahaUpdateService,
        IRecorderModule recorderModule)
    {
        _state = state;
        _battlestarEnvironment = battlestarEnvironment;
        _omahaUpdateService = omahaUpdateService;
        // Only the module's global recorder logger is kept, and the module is passed through
        // Require.NotNull before it is read.
        _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
    }

    public async Task RunInstallAsync(CancellationToken ct)
    {
        try
        {
            // The state moves to pending and the request is recorded before any service call, so
            // every outcome below follows a pending stage.
            _state.TransitionToPending();
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.EmulatorInstallerInstallRequested);

            _log.Info($"Starting update check");
            var checkSummary = await ExecuteAndGetSummaryAsync(
                _omahaUpdateService.CheckForUpdateAsync(InstallVariant.Full, ct));

            // The exit code comes from the last Completed or Aborted state in the stream; if no
            // such state arrived, it stays at int.MinValue.
            if (checkSummary.ExitCode != OmahaExitCodes.Success)
            {
                _log.Warn($"Update check failed with code {checkSummary.ExitCode}");
                LogAndTransitionToMappedFailure(checkSummary.ExitCode);
                return;
            }

            // A successful check with no version leaves nothing to pass to UpdateAsync, so it is
            // reported as NoAvailableVersion.
            if (string.IsNullOrEmpty(checkSummary.AvailableVersion))
            {
                _log.Warn($"Update check succeeded but no available version was found");
                LogAndTransitionToMappedFailure(EmulatorInstallerErrors.NoAvailableVersion);
                return;
            }

            _log.Info($"Starting conversion for version {checkSummary.AvailableVersion}");
            // The update is asked for exactly the version the check reported.
            var updateSummary = await ExecuteAndGetSummaryAsync(
                _omahaUpdateService.UpdateAsync(
                    checkSummary.AvailableVersion,
                    InstallVariant.Full,
                    ct));

            // On a non-success code this block is skipped, and MarkAsInstalledOrFailed maps the
            // code to a failure.
            if (updateSummary.ExitCode == OmahaExitCodes.Success)
            {
                // If the latest version reported by the update stream differs from the check's
                // version, the install is marked failed with the update's exit code.
                if (checkSummary.AvailableVersion != updateSummary.AvailableVersion)
                {
                    _log.Warn(
                        $"Update version {updateSummary.AvailableVersion} differs ",
                        $"from check version {checkSummary.AvailableVersion}");
                    LogAndTransitionToMappedFailure(updateSummary.ExitCode);
                    return;
                }

                // A success with Full neither staged nor current leads to an attempt to reattach
                // to an update that may still be running.
                var conversionStatus =
                    ConversionStatus.FromEnvironment(_battlestarEnvironment);

                if (!conversionStatus.DidConvert)
                {
                    _log.Warn($"Possible updater disconnect. Attempting to resume monitoring.");
                    // The state is already past pending here, so no second pending transition is
                    // wanted. If the call returns true, monitoring has already set the outcome.
                    // Otherwise control falls through to MarkAsInstalledOrFailed, which re-reads
                    // the variants and reports InstallCompletedWithUnchangedVariant unless Full
                    // has appeared in the meantime.
                    if (await CheckAndResumeExistingInstallInternalAsync(
                        transitionToPending: false,
                        ct))
                    {
                        return;
                    }
                }
            }

            MarkAsInstalledOrFailed(updateSummary.ExitCode);
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Installation handler canceled.");
            throw;
        }
        catch (Exception e)
        {
            _log.Error($"Exception during installation: {e}");
            LogAndTransitionToMappedFailure(e.HResult);
        }
    }

    /// <summary>
    /// With transitionToPending true, finding an update moves the state to pending and records the
    /// request at its first state, as RunInstallAsync does at its start.
    /// </summary>
    public Task<bool> CheckAndResumeExistingInstallAsync(CancellationToken ct)
    {
        return CheckAndResumeExistingInstallInternalAsync(transitionToPending: true, ct);
    }

    /// <summary>
    /// Returns false only when the observed stream ends without yielding any state. Otherwise it
    /// returns true once the outcome is set, installed or failed, and also after a non-cancellation
    /// exception, even one thrown before any state arrived.
    /// </summary>
    private async Task<bool> CheckAndResumeExistingInstallInternalAsync(
        bool transitionToPending,
        CancellationToken ct)
    {
        _log.Info($"Checking for existing update process...");
        try
        {
            var foundExistingUpdate = false;
            var summary = await ExecuteAndGetSummaryAsync(
                _omahaUpdateService.ObserveExistingUpdateAsync(
                    InstallVariant.Full,
                    ct),
                firstStateAction: _ =>
                {
                    foundExistingUpdate = true;
                    if (transitionToPending)
                    {
                        _state.TransitionToPending();
                        _recorderLogger.LogInstantEvent(
                            BattlestarEventCode.EmulatorInstallerInstallRequested);
                    }
                });

            if (!foundExistingUpdate)
            {
                _log.Info($"Did not find existing update to monitor.");
                return false;
            }

            MarkAsInstalledOrFailed(summary.ExitCode);
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Installation handler canceled.");
            throw;
        }
        catch (Exception e)
        {
            _log.Error($"Exception while monitoring existing install: {e}");
            LogAndTransitionToMappedFailure(e.HResult);
        }

        return true;
    }

    /// <summary>
    /// A Success exit code alone is not enough. The Full variant must also be staged or current, or
    /// the install fails with InstallCompletedWithUnchangedVariant.
    /// </summary>
    private void MarkAsInstalledOrFailed(int exitCode)
    {
        if (exitCode != OmahaExitCodes.Success)
        {
            _log.Warn($"Update execution failed with code {exitCode}");
            LogAndTransitionToMappedFailure(exitCode);
            return;
        }

        var conversionStatus = ConversionStatus.FromEnvironment(_battlestarEnvironment);
        if (!conversionStatus.DidConvert)
        {
            _log.Error($"Full variant not installed despite update succeeding.");
            LogAndTransitionToMappedFailure(EmulatorInstallerErrors.InstallCompletedWithUnchangedVariant);
            return;
        }

        // A restart is needed only when Full is staged while Fast is still current; for example,
        // staged Full with current Full needs no restart.
        var requiresRestart = conversionStatus.RequiresRestart;

        _state.TransitionToInstalled(requiresRestart);
        // The success event carries 1 when a restart is required and 0 otherwise.
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.EmulatorInstallerInstallSucceeded,
            value: requiresRestart ? 1 : 0);
    }

    /// <summary>
    /// ExitCode is int.MinValue when no Completed or Aborted state arrived; AvailableVersion is the
    /// last non-empty version seen, or empty if there was none.
    /// </summary>
    private record OmahaExecutionSummary(int ExitCode, string AvailableVersion);

    /// <summary>
    /// Consumes the whole stream before returning and applies every state to the shared state. A
    /// later Completed or Aborted state overwrites an earlier exit code; for example, states
    /// Downloading, Installing, then Completed with code 0 give ExitCode 0.
    /// </summary>
    private async Task<OmahaExecutionSummary> ExecuteAndGetSummaryAsync(
        IAsyncEnumerable<OmahaUpdateState> omahaUpdateStates,
        Action<OmahaUpdateState>? firstStateAction = null)
    {
        var finalExitCode = int.MinValue;
        var latestAvailableVersion = "";
        var isFirstState = true;
        await foreach (OmahaUpdateState state in omahaUpdateStates)
        {
            if (isFirstState)
            {
                isFirstState = false;
                firstStateAction?.Invoke(state);
            }

            // Empty versions are skipped, so a later state without a version does not erase an
            // earlier one.
            if (!string.IsNullOrEmpty(state.AvailableVersion))
            {
                latestAvailableVersion = state.AvailableVersion;
            }

            SyncState(state);

            if (state.CommandStatus
                is OmahaAppCommandStatus.Completed or OmahaAppCommandStatus.Aborted)
            {
                finalExitCode = state.RelevantExitCode;
            }
        }

        return new OmahaExecutionSummary(finalExitCode, latestAvailableVersion);
    }

    /// <summary>
    /// Holds the lock so that reading the current stage and transitioning happen as one step.
    /// Statuses other than the listed ones change nothing.
    /// </summary>
    private void SyncState(OmahaUpdateState omahaState)
    {
        using var _ = Lock.On(_state.SyncRoot);

        var currentState = _state.GetCurrentState();
        switch (omahaState.UpdateStatus)
        {
            case OmahaUpdateStatus.Downloading:
                if (currentState.StageCase != EmulatorInstallerState.StageOneofCase.Downloading)
                {
                    // Only transition to downloading if we weren't already downloading, such
                    // as when updating multiple files over the course of an update. But
                    // make sure we send the progress regardless.
                    _state.TransitionToDownloading();
                }

                _state.UpdateDownloadingProgress(
                    omahaState.BytesDownloaded,
                    omahaState.TotalBytesToDownload);
                break;
            // Installing, Updating and PendingMachineReboot all map to the installing stage.
            case OmahaUpdateStatus.Installing:
            case OmahaUpdateStatus.Updating
                or OmahaUpdateStatus.PendingMachineReboot:
                if (currentState.StageCase != EmulatorInstallerState.StageOneofCase.Installing)
                {
                    // Only transition to installing if we weren't already installing, such
                    // as when updating multiple files over the course of an update. But
                    // make sure we send the progress regardless.
                    _state.TransitionToInstalling();
                }

                _state.UpdateInstallingProgress(omahaState.InstallProgress);
                break;
        }
    }

    /// <summary>
    /// The state receives both the mapped reason and the raw code, while the recorded failure event
    /// carries only the raw code.
    /// </summary>
    private void LogAndTransitionToMappedFailure(int errorCode)
    {
        EmulatorInstallerState.Types.Failed.Types.FailedReason reason =
            EmulatorInstallerErrors.GetFailedReason(errorCode);

        _state.TransitionToFailed(reason, errorCode);
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.EmulatorInstallerInstallFailed,
            value: errorCode);
    }

    /// <summary>
    /// A snapshot of the staged and current variants, read once from the environment, which both
    /// properties evaluate.
    /// </summary>
    private readonly record struct ConversionStatus(
        InstallVariant StagedVariant,
        InstallVariant CurrentVariant)
    {
        public static ConversionStatus FromEnvironment(IBattlestarEnvironment env)
        {
            return new ConversionStatus(env.GetStagedVariant(), env.GetCurrentVariant());
        }

        /// <summary>
        /// True if Full is staged or already current; for example, staged Fast with current Full
        /// counts as converted.
        /// </summary>
        public bool DidConvert
        {
            get
            {
                return StagedVariant is InstallVariant.Full || CurrentVariant is InstallVariant.Full;
            }
        }

        public bool RequiresRestart
        {
            get
            {
                return StagedVariant is InstallVariant.Full
                    && CurrentVariant is InstallVariant.Fast;
            }
        }
    }
}
