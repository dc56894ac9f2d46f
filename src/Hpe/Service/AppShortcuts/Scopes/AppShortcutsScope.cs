/*
 * Keeps one app's shortcut state in a split observable and keeps the shortcut files in step with
 * the app library. Activation adds a default details entry for every strategy that has none and,
 * unless restoring state, tells each strategy tracking has started. It then starts a background
 * loop that asks each strategy to create or update its shortcut whenever the subclass says the
 * selected app changed in a way that matters. Client requests can update the title and
 * per-strategy state before the same processing runs. On invalidation the shortcuts are deleted
 * unless the service is shutting down, and control returns to the parent with a recorded reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.ShellUtils;
using Google.Play.Games.Service.Resources;
using Google.Hpe.Service.V1;
using Platform = Google.Hpe.Service.V1.Platform;

#nullable enable

namespace Google.Hpe.Service.AppShortcuts.Scopes;

/// <summary>
/// An abstract base class that handles creating and deleting app shortcuts on the PC.
/// It leverages the strategy pattern to delegate creation and deletion to individual
/// strategies involving shortcuts (e.g., desktop and start menu shortcuts).
/// </summary>
internal abstract class AppShortcutsScope<TShortcutSourceData, TGameLibraryState> : BaseAppShortcutsScope
    where TShortcutSourceData : class
{
    /// <summary>
    /// Used by GetShortcutFolderPath as the subfolder name under the Programs folder for start menu
    /// shortcuts.
    /// </summary>
    public const string InvariantCultureApplicationName = "Google Play Games";

    protected readonly IIoOperations IoOperations;

    /// <summary>
    /// Source of library state; AppSelector narrows each state to this scope's app, or null.
    /// </summary>
    private readonly IAsyncObservable<TGameLibraryState> _sourceStateObservable;
    /// <summary>
    /// Holds the AppShortcuts state; reads go through GetCurrentState and writes through
    /// GetStateMutator.
    /// </summary>
    private readonly MutableProtoObservable<AppShortcuts> _splitObservable;
    /// <summary>
    /// Walked in list order for activation, requests, processing and deletion; each strategy's
    /// details live in Shortcuts under its AppShortcutType cast to int.
    /// </summary>
    private readonly IReadOnlyList<ShortcutStrategy> _shortcutStrategies;
    private readonly IUserSettingsController _userSettingsController;
    /// <summary>
    /// When true, activation still creates missing default details but skips OnTrackingStarted.
    /// </summary>
    private readonly bool _isStateRestore;
    private readonly Platform _platform;
    /// <summary>
    /// Null until the app disappears or OnInvalidated runs, so the ??= in OnInvalidated applies the
    /// external reason only when nothing set one first.
    /// </summary>
    private ReturnContext? _returnContext;

    protected AppShortcutsScope(MutableProtoObservable<AppShortcuts> splitObservable,
                                IAsyncObservable<TGameLibraryState> sourceStateObservable,
                                IReadOnlyList<ShortcutStrategy> shortcutStrategies,
                                IIoOperations ioOperations,
                                IUserSettingsController userSettingsController,
                                Platform platform,
                                bool isStateRestore)
    {
        _splitObservable = Require.NotNull(splitObservable);
        _sourceStateObservable = Require.NotNull(sourceStateObservable);
        _shortcutStrategies = Require.NotNull(shortcutStrategies);
        IoOperations = Require.NotNull(ioOperations);
        _userSettingsController = Require.NotNull(userSettingsController);
        _platform = platform;
        _isStateRestore = isStateRestore;
    }

    /// <summary>
    /// Later code indexes Shortcuts directly for every strategy, which relies on this step having
    /// added an entry for each one. The mutation ends before the observation loop starts, so
    /// processing sees these defaults.
    /// </summary>
    protected sealed override Task OnActivatingAsync()
    {
        using (Mutation mutation = GetStateMutator(out AppShortcuts mutableState))
        {
            mutableState.Platform = _platform;

            foreach (var shortcutStrategy in _shortcutStrategies)
            {
                if (!mutableState.Shortcuts.TryGetValue((int)shortcutStrategy.AppShortcutType,
                                                        out AppShortcutDetails shortcutDetails))
                {
                    shortcutDetails = shortcutStrategy.CreateDefault();
                    mutableState.Shortcuts[(int)shortcutStrategy.AppShortcutType] = shortcutDetails;
                }

                if (_isStateRestore)
                {
                    continue;
                }

                shortcutStrategy.OnTrackingStarted(PackageName,
                                                   shortcutDetails,
                                                   _userSettingsController);
            }
        }

        // Start observing the underlying scope on a separate task.
        _ = ObserveGameLibraryStateAsync();

        // The observation task is not awaited; it ends on its own through cancellation or
        // uninstall, and logs its own failures.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the title and the requested strategies' changes, commits only if something changed,
    /// then, if the app is installed, processes every strategy, not just the requested ones.
    /// </summary>
    public override async Task HandleShortcutsCreationRequestAsync(CreateShortcutsRequest request)
    {
        Require.NotNull(request);

        Log.Info($"Handling shortcut creation request for {PackageName} on {_platform} platform.");
        // A request for another package throws before any state is touched.
        if (request.PackageName != PackageName)
        {
            Log.Error($"Request's package name mismatch: {request.PackageName}");
            throw new InvalidOperationException("Request's package name mismatch.");
        }

        using (Mutation mutation = GetStateMutator(out AppShortcuts mutableState))
        {
            // Commit starts off; a request with the same title and no strategy change leaves the
            // published state untouched.
            mutation.SetShouldCommit(false); // Only update the state if we have a state change.

            // A null or empty title never overwrites the stored one.
            if (!string.IsNullOrEmpty(request.Title) && mutableState.Title != request.Title)
            {
                mutableState.Title = request.Title;
                mutation.SetShouldCommit(true); // Mark a state change after the mutation.
            }

            foreach (var shortcutStrategy in _shortcutStrategies)
            {
                AppShortcutDetails shortcutDetails = mutableState.Shortcuts[(int)shortcutStrategy.AppShortcutType];

                // The && short-circuits, so OnClientRequestReceived runs only for strategies whose
                // type, through ToShortcutType, is in the request.
                if (request.ShortcutType.Contains(
                        shortcutStrategy.AppShortcutType.ToShortcutType()) &&
                    shortcutStrategy.OnClientRequestReceived(shortcutDetails))
                {
                    // Mark a state change after the mutation if the shortcut strategy mutates the state.
                    mutation.SetShouldCommit(true);
                }
            }
        }

        // Runs after the mutation above has been disposed, so processing reads the updated
        // details.
        TShortcutSourceData? app = AppSelector(await _sourceStateObservable.GetCurrentStateAsync(InvalidationToken));
        if (app == null)
        {
            Log.Warn($"App is not currently installed.");
            return;
        }

        await ProcessShortcutsInternalAsync(app);
    }

    protected string PackageName => GetCurrentState().PackageName;

    protected string GetShortcutDescription(string appTitle) =>
        StringResources.GameShortcutDescriptionTemplate
                       .Replace("{GAME_TITLE}", appTitle)
                       .Replace("{APP_NAME}", StringResources.ApplicationName);

    /// <summary>
    /// Invalid file name characters are dropped, not replaced: "A/B" gives "AB.lnk", and a title
    /// made only of such characters gives ".lnk".
    /// </summary>
    protected string GetShortcutFileName(string appTitle) => SanitizeForPath(appTitle) + ".lnk";

    /// <summary>
    /// With package "com.example.game", a type whose value is 1 and a platform whose value is 2,
    /// the query is "?id=com.example.game&amp;lid=1&amp;pid=2".
    /// </summary>
    protected string GetLaunchLink(AppShortcutType appShortcutType)
    {
        return
            $"googleplaygames://launch/?id={PackageName}" +
            $"&lid={(int)appShortcutType}" +
            $"&pid={(int)_platform}";
    }

    /// <summary>
    /// SpecialFolderOption.Create makes the special folder if missing, but not the start menu
    /// subfolder. Unsupported types throw ArgumentException, which the observation loop catches and
    /// logs.
    /// </summary>
    private string GetShortcutFolderPath(AppShortcutType type)
    {
        var path = type switch
                   {
                       AppShortcutType.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.Desktop,
                                                       Environment.SpecialFolderOption.Create),
                       AppShortcutType.StartMenu => Path.Combine(
                           Environment.GetFolderPath(Environment.SpecialFolder.Programs,
                                                     Environment.SpecialFolderOption.Create),
                           InvariantCultureApplicationName),
                       _ => throw new ArgumentException($"Shortcut type {type} is not supported")
                   };

        return path;
    }

    protected AppShortcuts GetCurrentState() => _splitObservable.GetCurrentState();

    /// <summary>
    /// The caller attributes fill in the calling file, member and line, so each mutation carries
    /// where it was opened.
    /// </summary>
    private Mutation GetStateMutator(out AppShortcuts mutableState,
                                     [CallerFilePath] string? callerFilePath = null,
                                     [CallerMemberName] string? callerMemberName = null,
                                     [CallerLineNumber] int callerLineNumber = 0) =>
        _splitObservable.Mutate(out mutableState,
                                new CallerInfo(callerFilePath, callerMemberName, callerLineNumber));

    private string SanitizeForPath(string pathNameFragment) =>
        string.Join(string.Empty, pathNameFragment.Split(Path.GetInvalidFileNameChars(),
                                                         StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Each item is a (previous, current) pair of the selected app. The loop stops on cancellation
    /// through InvalidationToken, on uninstall, or when the sequence ends; a failure while handling
    /// one item is logged and the loop goes on to the next.
    /// </summary>
    private async Task ObserveGameLibraryStateAsync()
    {
        try
        {
            var observable =
                _sourceStateObservable
                    .AllChangesOfAsync(AppSelector, InvalidationToken);

            await using var observableEnumerator = observable.GetAsyncEnumerator();
            while (await observableEnumerator.MoveNextAsync())
            {
                try
                {
                    var (previousApp, app) = observableEnumerator.Current;
                    // Only a change from present to missing ends tracking; an app that was never
                    // seen waits for the next update instead.
                    if (app == null && previousApp != null)
                    {
                        Log.Info(
                            $"Done observing changes for {PackageName}. App is no longer installed.");
                        ReturnControlToParent(ReturnReason.AppNotInstalled);
                        break;
                    }

                    if (app == null)
                    {
                        Log.Warn(
                            $"{PackageName} not found for now; opportunistically waiting for next update.");
                        continue;
                    }

                    if (!ShouldProcessAppChange(previousApp, app)) continue;

                    await ProcessShortcutsInternalAsync(app);
                }
                catch (Exception ex)
                {
                    Log.Error(
                        $"Unexpected exception when processing changes of {PackageName}: {ex:full}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            Log.Info($"Done observing changes for {PackageName}.");
        }
        catch (Exception e)
        {
            Log.Error($"Unexpected exception when observing app {PackageName}: {e:full}");
        }
    }

    /// <summary>
    /// The reason must be stored before Invalidate, because Invalidate leads to OnInvalidated,
    /// whose ??= would otherwise record ExternallyInvalidated.
    /// </summary>
    private void ReturnControlToParent(ReturnReason returnReason)
    {
        _returnContext = new ReturnContext(Reason: returnReason);
        Invalidate();
    }

    /// <summary>
    /// Strategies run one after another; an exception from one stops the later ones.
    /// </summary>
    private async Task ProcessShortcutsInternalAsync(TShortcutSourceData app)
    {
        foreach (var shortcutStrategy in _shortcutStrategies)
        {
            await CreateOrUpdateShortcutAsync(app, shortcutStrategy);
        }
    }

    /// <summary>
    /// The using declaration ends the mutation when this method returns the strategy's task, not
    /// when that task completes.
    /// </summary>
    private Task CreateOrUpdateShortcutAsync(TShortcutSourceData app, ShortcutStrategy shortcutStrategy)
    {
        using Mutation mutation = GetStateMutator(out AppShortcuts mutableState);

        var shortcutType = shortcutStrategy.AppShortcutType;
        var shortcutFolderPath = GetShortcutFolderPath(type: shortcutType);
        AppShortcutDetails shortcutDetails = mutableState.Shortcuts[(int)shortcutType];

        ShortcutDetails appShortcutDetails =
            GetAppShortcutDetails(app: app,
                                  shortcutPath: shortcutFolderPath,
                                  shortcutType: shortcutType);

        // The strategy gets the mutable stored details to record what it did, plus the freshly
        // built target details.
        return shortcutStrategy.OnCreateOrUpdateRequestedAsync(
            PackageName,
            shortcutDetails,
            appShortcutDetails);
    }

    /// <summary>
    /// Each strategy deletes from its own stored details, all inside one mutation.
    /// </summary>
    private void DeleteShortcutFiles()
    {
        using Mutation _ = GetStateMutator(out AppShortcuts mutableState);

        Log.Info($"Deleting shortcuts for {PackageName}");
        foreach (var shortcutStrategy in _shortcutStrategies)
        {
            AppShortcutDetails shortcutDetails =
                mutableState.Shortcuts[(int)shortcutStrategy.AppShortcutType];
            shortcutStrategy.OnDeleteRequested(PackageName, shortcutDetails);
        }
    }

    /// <summary>
    /// With no reason set, it records ExternallyInvalidated and clears state. A shutdown instead
    /// records ServiceShutdown and keeps state and files. An uninstall keeps AppNotInstalled and
    /// deletes the files.
    /// </summary>
    protected sealed override void OnInvalidated()
    {
        _returnContext ??= new ReturnContext(ReturnReason.ExternallyInvalidated);

        var returnControlMode = ReturnControlMode.ClearState;

        // An AppShutdownReason replaces any reason already set, including AppNotInstalled.
        if (FindInvalidationReason() is AppShutdownReason)
        {
            // Do not delete the shortcuts since the app is still installed and just the service is being restarted.
            _returnContext = new ReturnContext(ReturnReason.ServiceShutdown);
            returnControlMode = ReturnControlMode.KeepState;
            Log.Info($"Service is shutting down");
        }

        if (returnControlMode == ReturnControlMode.ClearState)
        {
            DeleteShortcutFiles();
        }

        Log.Info($"Returning control to parent with {returnControlMode} mode");
        _splitObservable.ReturnControlToParent(returnControlMode, _returnContext);
    }

    /// <summary>
    /// Returning null makes the scope wait, or end tracking if the app had been present.
    /// </summary>
    protected abstract TShortcutSourceData? AppSelector(TGameLibraryState sourceState);

    /// <summary>
    /// Returning false skips shortcut processing for that change.
    /// </summary>
    protected abstract bool ShouldProcessAppChange(TShortcutSourceData? previousApp,
                                                   TShortcutSourceData? currentApp);

    protected abstract ShortcutDetails GetAppShortcutDetails(TShortcutSourceData app,
        string shortcutPath,
        AppShortcutType shortcutType);

    internal record ReturnContext(ReturnReason Reason);

    internal enum ReturnReason
    {
        Unknown = 0,

        /// <summary>
        /// The source app is no longer installed.
        /// </summary>
        AppNotInstalled = 1,

        /// <summary>
        /// The scope itself has been externally invalidated. This would typically mean that a manual event was fired
        /// to invalidate the scope.
        /// </summary>
        ExternallyInvalidated = 2,

        /// <summary>
        /// The scope is being shut down due to the service itself shutting down.
        /// </summary>
        ServiceShutdown = 3,
    };
}
