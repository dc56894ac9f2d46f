using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using static Google.Play.Games.Service.Resources.StringResources;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix;

/// <summary>
/// Manages and tracks that games have completed the asynchronous reinstallation operation triggered by the <see cref="DataWipeFixManager"/>.
/// </summary>
/// <remarks>Most of the reinstall operation is performed asynchronously and we can't rely on back-to-back method calls to trigger UI or other downstream behavior.
/// Since the user might have installed multiple games at one time with the DataWipeFix enabled, the notification needs to confirm the installation of all requested games, otherwise we might show the notification prematurely and mislead the user.
///
/// This class tracks the installation status of all requested games and, once they are all resolved, it triggers a notification that reports whether all of them or only some of them have been reinstalled.
/// </remarks>
public class GameReinstallCompleteNotificationManager : ScopeHosted
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly IAppLibraryModule _appLibraryModule;
    private readonly IDataWipeFixUiManager _dataWipeFixUiManager;
    private CancellationTokenSource? _batchCts;

    public GameReinstallCompleteNotificationManager(IAppLibraryModule appLibraryModule, IDataWipeFixUiManager dataWipeFixUiManager) : base(null)
    {
        _appLibraryModule = Require.NotNull(appLibraryModule);
        _dataWipeFixUiManager = Require.NotNull(dataWipeFixUiManager);
    }

    public Task TrackReinstallsAsync(List<InstallGameRequest> installRequests)
    {
        _log.Info($"A new reinstall batch has been requested for tracking.");
        // Cancels any batch still being tracked, so only the newest batch can show a notification.
        // This happens before the empty check, so an empty list also stops the previous batch.
        _batchCts?.Cancel();

        if (installRequests.Count == 0)
        {
            return Task.CompletedTask;
        }

        return ObserveAppLibraryModuleStateAsync(installRequests);
    }

    private async Task ObserveAppLibraryModuleStateAsync(List<InstallGameRequest> installRequests)
    {
        using var thisBatchCts = HostInvalidationToken.CreateLinkedCancellationTokenSource();
        // Publishes this batch's source so the next call can cancel it. Cancellation also comes
        // from the host being invalidated, through the linked token.
        Interlocked.Exchange(ref _batchCts, thisBatchCts);

        try
        {
            await foreach (var state in _appLibraryModule.ObservableAppLibraryModuleState.AllChangesAsync(thisBatchCts.Token))
            {
                // Every state change re-evaluates all requests. Nothing is decided while any
                // request is still pending.
                var states = installRequests.Select((request) => GetReinstallState(state, request)).ToList();
                if (states.Contains(ReinstallState.Pending))
                {
                    continue;
                }

                // When no game succeeded (all failed or canceled), tracking ends silently without
                // a notification.
                if (!states.Contains(ReinstallState.Succeeded))
                {
                    break;
                }

                // Canceled games do not count as errors. Only failures switch the notification to
                // the "some games" wording. For example, 2 succeeded and 1 canceled still shows
                // the "all reinstalled" text.
                var reinstallCompleteWithErrors = states.Contains(ReinstallState.Failed);

                _dataWipeFixUiManager.ShowReinstallCompleteNotification(
                    reinstallCompleteWithErrors ? SomeGamesReinstalledNotificationTitle : GamesReinstalledNotificationTitle,
                    reinstallCompleteWithErrors ? GamesReinstalledNotificationBodyPartial : GamesReinstalledNotificationBodyAll);
                break;
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Reinstall tracking was canceled for a new batch.");
        }
        finally
        {
            // Clears the field only if it still holds this batch's source. A newer batch may
            // already have replaced it, and its source must stay reachable for cancelling.
            Interlocked.CompareExchange(ref _batchCts, null, thisBatchCts);
        }
    }

    private static ReinstallState GetReinstallState(AppLibraryModuleState state, InstallGameRequest request)
    {
        var appLibraryId = new AppLibraryId(request.AndroidAppLibraryId);
        var packageName = request.PackageName;

        // A game or library that has vanished from the state counts as a failed reinstall, not as
        // pending.
        if (!state.AndroidGameLibraries.TryGetValue(appLibraryId, out var libraryState) || !libraryState.AndroidGames.TryGetValue(packageName, out var game))
        {
            return ReinstallState.Failed;
        }

        // Installed wins over any failed or canceled marker left on the user-initiated install.
        if (game.IsInstalled())
        {
            return ReinstallState.Succeeded;
        }

        if (game.UserInitiatedInstall?.IsFailed() is true)
        {
            return ReinstallState.Failed;
        }

        if (game.UserInitiatedInstall?.IsCanceled() is true)
        {
            return ReinstallState.Canceled;
        }

        return ReinstallState.Pending;
    }
}
