/*
 * Routes a game launch request to an Android, PC, PMI or fallback path, chosen by the request's
 * platform. Each path finds the libraries that hold the installed game, records how many it found,
 * checks what it needs (an authenticated account, or a user choice between libraries) and asks the
 * matching controller to launch. Each path returns a LaunchResult that pairs an event code with
 * the library count. LaunchAsync records that outcome and, on failures other than a user cancel,
 * opens the client on the game's details page. The module's shutdown token is passed to most state
 * reads, so shutting down can end a launch that is waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AppLauncher.API;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Platform_ = Google.Hpe.Service.V1.Platform;

namespace Google.Hpe.Service.AppLauncher;

public class AppLauncherModule : Module<Visible>, IAppLauncherModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IAccountsModule _accountsModule;
    private readonly IAppLibraryModule _appLibraryModule;
    private readonly IClientModule _clientModule;
    private readonly IPhenotypeModule _phenotypeModule;
    private readonly IRecorderModule _recorderModule;
    private readonly IAccountChooser _accountChooser;
    private readonly IPcGameLibraryStateModule _pcGameLibraryStateModule;
    private readonly IPcGameLibraryModule _pcGameLibraryModule;

    public AppLauncherModule(IAccountsModule accountsModule,
                             IAppLibraryModule appLibraryModule,
                             IClientModule clientModule,
                             IPhenotypeModule phenotypeModule,
                             IRecorderModule recorderModule,
                             IAccountChooser accountChooser,
                             IPcGameLibraryStateModule pcGameLibraryStateModule,
                             IPcGameLibraryModule pcGameLibraryModule)
    {
        _accountsModule = Require.NotNull(accountsModule);
        _appLibraryModule = Require.NotNull(appLibraryModule);
        _clientModule = Require.NotNull(clientModule);
        _phenotypeModule = Require.NotNull(phenotypeModule);
        _recorderModule = Require.NotNull(recorderModule);
        _accountChooser = Require.NotNull(accountChooser);
        _pcGameLibraryStateModule = Require.NotNull(pcGameLibraryStateModule);
        _pcGameLibraryModule = Require.NotNull(pcGameLibraryModule);
    }

    /// <summary>
    /// Returns true only when the chosen path reports AppLaunchSucceeded. Exceptions that a path
    /// rethrows, such as OperationCanceledException, skip both the outcome event and the client
    /// fallback below.
    /// </summary>
    public async Task<bool> LaunchAsync(LaunchGameRequest request)
    {
        _log.Debug($"{nameof(LaunchAsync)}({request})");

        // A platform value other than the three named ones goes to LaunchUnknownPlatform, which
        // skips the installed-game check.
        var result = request.Platform switch
        {
            Platform_.Android => await LaunchAndroidAppAsync(request),
            Platform_.Pc => await LaunchPcAppAsync(request),
            Platform_.Pmi => await LaunchPmiAppAsync(request),
            _ => await LaunchUnknownPlatform(request)
        };

        // This is the outcome event, recorded after the path's own FindAppLibrariesWithAppResult
        // event. For example, if a game is in two Android libraries and the user picks one that
        // launches, the recorder gets FindAppLibrariesWithAppResult with 2, then
        // AppLaunchSucceeded with 2.
        LogEvent(result.EventCode, request, result.LibraryCount);

        if (result.ShowClient)
        {
            // If the app fails to launch, or if the caller asked us to show
            // the client, then bring up client and show the game's details
            // page instead.
            await WhenActive(_clientModule.GetClientController())
                .BlockingCall(c => c.OpenDeepLinkDetailsPageAsync(request.PackageName));
            _log.Info($"Client launched as fallback of launching {request.PackageName}");
        }

        return result.IsSuccess;
    }

    /// <summary>
    /// Holds the outcome code and the number of libraries found, which is -1 on the
    /// unknown-platform path. LaunchAsync reads only the two derived flags and the count.
    /// </summary>
    private record LaunchResult(BattlestarEventCode EventCode, int LibraryCount)
    {
        // The launch has succeeded if and only if the event code is 30344.
        public bool IsSuccess => EventCode == BattlestarEventCode.AppLaunchSucceeded;

        // Show the client if and only if the launch failed for any reason
        // other than canceling out of disambiguation.
        public bool ShowClient =>
            !IsSuccess && EventCode != BattlestarEventCode.UserChoseToCancelLaunchingAndroidApp;
    };

    /// <summary>
    /// Reads the current app library state, keeps each Android library whose games include the
    /// package and report it installed, and collects their ids as explicit strings.
    /// </summary>
    private async Task<LaunchResult> LaunchAndroidAppAsync(LaunchGameRequest request)
    {
        // Find all the android app libraries which contain the request package.
        var libraryIds = (await _appLibraryModule.ObservableAppLibraryModuleState.GetCurrentStateAsync(
            ModuleShutdownToken))
            .AndroidGameLibraries.Values
            .Select(lib =>
            {
                // A package that is listed in a library but not installed does not count toward
                // the matches. Null marks such a library so the Where below drops it.
                if (!lib.AndroidGames.TryGetValue(request.PackageName, out var game)
                    || !game.IsInstalled())
                {
                    return null;
                }
                return lib.LibraryId.AsExplicitString();
            })
            .Where(id => id != null)
            .ToList();

        // Recorded before any launch attempt, so the count is logged even if the launch later
        // throws.
        LogEvent(BattlestarEventCode.FindAppLibrariesWithAppResult, request, libraryIds.Count);

        try
        {
            return await LaunchAndroidAppWithDisambiguationAsync(request, libraryIds);
        }
        catch (UserCanceledLaunchException)
        {
            // A user cancel ends as a normal result whose code LaunchAsync treats as a failure
            // that does not open the client.
            _log.Info("User canceled the launch attempt.");
            return new LaunchResult(BattlestarEventCode.UserChoseToCancelLaunchingAndroidApp, libraryIds.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own event and is then rethrown, so LaunchAsync records no
            // outcome event for it.
            LogEvent(BattlestarEventCode.AppLaunchOperationCanceled, request, libraryIds.Count);
            throw;
        }
    }

    /// <summary>
    /// Picks the target library. A library id in the request wins; otherwise zero, one or several
    /// matches lead to a not-installed result, a direct launch, or asking the user.
    /// </summary>
    private async Task<LaunchResult> LaunchAndroidAppWithDisambiguationAsync(
        LaunchGameRequest request, List<string> libraryIds)
    {
        var packageName = request.PackageName;
        // A non-empty requested id skips the list of found libraries entirely. The list's count is
        // still reported, even when the requested library is not in that list.
        if (request.AndroidAppLibraryId != "")
        {
            _log.Info($"Launching {packageName} with requested library {request.AndroidAppLibraryId}.");
            return await DirectLaunchWithClientAsync(request, libraryIds.Count);
        }

        switch (libraryIds.Count)
        {
            case 0:
                _log.Info($"{packageName} not installed in any libraries.");
                return new LaunchResult(BattlestarEventCode.AndroidAppNotInstalled, libraryIds.Count);

            case 1:
                _log.Info($"Found {packageName} in only applicable library {libraryIds[0]}.");
                // Launches a copy of the request with the single match filled in, so the caller's
                // request keeps its empty library id.
                return await DirectLaunchWithClientAsync(
                    new LaunchGameRequest(request) { AndroidAppLibraryId = libraryIds[0] },
                    libraryIds.Count);

            default:
                _log.Info($"Found {packageName} in {libraryIds.Count} libraries.",
                          "Disambiguating launch request with user choice.");
                // With two or more matches, the account chooser asks the user. ModuleShutdownToken
                // lets module shutdown end the wait.
                var libraryId = await _accountChooser.ChooseAppLibraryAsync(
                    packageName, ModuleShutdownToken);

                if (libraryId == null)
                {
                    // A null choice is reported as not installed, so unlike an explicit cancel it
                    // falls back to opening the client.
                    return new LaunchResult(BattlestarEventCode.AndroidAppNotInstalled, libraryIds.Count);
                }

                var chosenRequest = new LaunchGameRequest(request);
                chosenRequest.AndroidAppLibraryId = libraryId.AsExplicitString();
                return await DirectLaunchWithClientAsync(chosenRequest, libraryIds.Count);
        }
    }

    /// <summary>
    /// Reads the legacy PC library and counts at most one match. For example, if the game is
    /// present but its session case is not LibraryChecksComplete, the count is 0 and the
    /// not-installed result follows.
    /// </summary>
    private async Task<LaunchResult> LaunchPcAppAsync(LaunchGameRequest request)
    {
        // Propagate any exceptions if the library(s) fail to load. In practice, the library should
        // be loaded already, unless the user is launching a game before signing in.
        var library = await (await _pcGameLibraryStateModule.GetLegacyPcGameLibraryAsync())
            .GetCurrentStateAsync();
        // A library-checks-complete session indicates whether we've completed flow to register
        // and launch check a game.
        int libraryCount = library.PcGames.TryGetValue(request.PackageName, out var game) &&
            game.PcOperationSessionCase == PcGameState.PcOperationSessionOneofCase.LibraryChecksComplete ? 1 : 0;

        LogEvent(BattlestarEventCode.FindAppLibrariesWithAppResult, request, libraryCount);

        if (libraryCount == 0)
        {
            _log.Info($"{request.PackageName} not installed in any libraries.");
            return new LaunchResult(BattlestarEventCode.AndroidAppNotInstalled, libraryCount);
        }

        // The installed check runs first, so a signed-out user without the game gets the
        // not-installed code.
        if (!await HasSignedInAccountAsync())
        {
            _log.Info($"Cannot launch {request.PackageName}: no user account is signed in.");
            return new LaunchResult(BattlestarEventCode.AppLaunchCallerWithNoAccounts, libraryCount);
        }

        try
        {
            // The PC path launches directly and never pre-opens the client.
            return await DirectLaunchAsync(request, libraryCount);
        }
        catch (OperationCanceledException)
        {
            LogEvent(BattlestarEventCode.AppLaunchOperationCanceled, request, libraryCount);
            throw;
        }
    }

    /// <summary>
    /// Needs only an authenticated account. There is no cancellation catch, so exceptions reach
    /// LaunchAsync without an extra event.
    /// </summary>
    private async Task<LaunchResult> LaunchUnknownPlatform(LaunchGameRequest request)
    {
        // -1 marks the count as unknown in the recorded details.
        int libraryCount = -1;  // unknown
        LogEvent(BattlestarEventCode.FindAppLibrariesWithAppResult, request, libraryCount);

        if (!await HasSignedInAccountAsync())
        {
            _log.Info($"Cannot launch {request.PackageName}: no user account is signed in.");
            return new LaunchResult(BattlestarEventCode.AppLaunchCallerWithNoAccounts, libraryCount);
        }

        return await DirectLaunchAsync(request, libraryCount);
    }

    /// <summary>
    /// Optionally starts the client before the game. Only the Android paths use this step.
    /// </summary>
    private async Task<LaunchResult> DirectLaunchWithClientAsync(
        LaunchGameRequest request, int libraryCount)
    {
        if (await ShouldOpenClientAsync(request))
        {
            await _clientModule.StartClientAsync(true);
        }

        return await DirectLaunchAsync(request, libraryCount);
    }

    private async Task<LaunchResult> DirectLaunchAsync(LaunchGameRequest request,
                                                       int libraryCount)
    {
        // The app library controller does the launch. Its boolean maps to the succeeded or failed
        // code, and any exception it raises passes up to the caller.
        bool success = await WhenActive(_appLibraryModule.Controller)
            .AsyncReturn((c, _) => c.LaunchAsync(request));

        if (success)
        {
            _log.Info($"Successfully launched {request.PackageName}");
            return new LaunchResult(BattlestarEventCode.AppLaunchSucceeded, libraryCount);
        }

        _log.Info($"Failed to launch {request.PackageName}.");
        return new LaunchResult(BattlestarEventCode.AppLaunchFailed, libraryCount);
    }

    private async Task<bool> HasSignedInAccountAsync()
    {
        var accounts = await _accountsModule.AccountsState.GetCurrentStateAsync(
            ModuleShutdownToken);
        // At least one account must be authenticated; accounts that are present but not
        // authenticated count as none.
        return accounts.Accounts.Values.Any(account => account.IsAuthenticated);
    }

    // Client should be opened if and only if there is exactly one account,
    // and the feature for opening client is enabled.
    private async Task<bool> ShouldOpenClientAsync(LaunchGameRequest request)
    {
        {
            // The flag is read first, so the accounts state is not read when the feature is off.
            // The extra braces limit the local to this check.
            bool shouldOpenClient = await WhenActive(_phenotypeModule.FlagsController)
                .BlockingReturn(f => f.Flags.OpenGpgClientWithGameLaunchFeature
                                      .EnableOpenClientBeforeGameLaunch);
            if (!shouldOpenClient)
            {
                return false;
            }
        }

        // Counts all accounts, authenticated or not, and passes no shutdown token, unlike
        // HasSignedInAccountAsync.
        var accounts = await _accountsModule.AccountsState.GetCurrentStateAsync();
        return accounts.Accounts.Count == 1;
    }

    /// <summary>
    /// Builds the details from the package name, platform, mapped launch source and library count,
    /// then logs them as an instant event. The same helper records both the library-search event
    /// and the outcome event.
    /// </summary>
    private void LogEvent(
        BattlestarEventCode eventCode, LaunchGameRequest request, int libraryCount)
    {
        var details = new RecordDetails
        {
            PackageDetails = new PackageDetails()
            {
                PackageName = request.PackageName,
                Platform = request.Platform,
            },
            AppLauncherDetails = new AppLauncherDetails
            {
                LaunchSource = request.LaunchSource.ToMetricsLaunchGameSource(),
                LibraryCount = libraryCount,
            },
        };

        _recorderModule.GlobalRecorderLogger.LogInstantEvent(eventCode, details);
    }

    /// <summary>
    /// Reads the PC game library module state and keeps the ids of libraries where the game's
    /// install is complete. Unlike the Android path, it keeps PcGameLibraryId values rather than
    /// strings.
    /// </summary>
    private async Task<LaunchResult> LaunchPmiAppAsync(LaunchGameRequest request)
    {
        // Find the PcGameLibraryIds where the game is installed.
        var libraryIds = (await _pcGameLibraryStateModule.GetPcGameLibraryModuleState()
            .GetCurrentStateAsync(ModuleShutdownToken))
            .PcGameLibraries.Values
            .Where(lib => lib.PcGames.TryGetValue(request.PackageName, out var game) &&
                          game.IsInstallComplete)
            .Select(lib => lib.LibraryId)
            .ToList();

        LogEvent(BattlestarEventCode.FindAppLibrariesWithAppResult, request, libraryIds.Count);

        if (libraryIds.Count == 0)
        {
            _log.Info($"{request.PackageName} not installed in any libraries.");
            return new LaunchResult(BattlestarEventCode.AndroidAppNotInstalled, libraryIds.Count);
        }

        if (!await HasSignedInAccountAsync())
        {
            _log.Info($"Cannot launch {request.PackageName}: no user account is signed in.");
            return new LaunchResult(BattlestarEventCode.AppLaunchCallerWithNoAccounts, libraryIds.Count);
        }

        try
        {
            // Only the first matching library is used, with no user choice. When there are
            // several, which one comes first depends on the enumeration order of the dictionary's
            // values.
            var chosenLibraryId = libraryIds[0];
            // Any result other than Success falls through to the failed result after the try
            // block.
            var result = await LaunchPmiGameAsync(request, chosenLibraryId);
            if (result == LaunchGameResult.Success)
            {
                _log.Info($"Successfully launched {request.PackageName}");
                return new LaunchResult(BattlestarEventCode.AppLaunchSucceeded, libraryIds.Count);
            }
        }
        catch (Exception e)
        {
            // Every exception, cancellation included, is logged and turned into AppLaunchFailed.
            // This path therefore does not rethrow from the launch itself, and LaunchAsync opens
            // the client.
            _log.Error($"Caught exception when launching PMI game {request.PackageName}: {e}");
        }

        _log.Info($"Failed to launch {request.PackageName}.");
        return new LaunchResult(BattlestarEventCode.AppLaunchFailed, libraryIds.Count);
    }

    /// <summary>
    /// Walks three nested controllers, each gated by WhenActive: the PC game library module, then
    /// the library with the given id, then the game's controller scope for the package, which
    /// performs the launch.
    /// </summary>
    private async Task<LaunchGameResult> LaunchPmiGameAsync(LaunchGameRequest request,
        PcGameLibraryId firstLibraryId) =>
        await WhenActive(_pcGameLibraryModule.Controller)
            .AsyncReturn((c, _) => WhenActive(c.GetPcGameLibrary(firstLibraryId))
                .AsyncReturn((pcglc, _) => WhenActive(pcglc.GetPcGameControllerScope(request.PackageName))
                    .AsyncReturn((pcgc, _) => pcgc.LaunchGameAsync(request, null))));
}
