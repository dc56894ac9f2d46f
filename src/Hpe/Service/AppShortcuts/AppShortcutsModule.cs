/*
 * Keeps one observable state that records, per package, the Start menu and desktop shortcut
 * details, and gives each installed package a tracking scope that owns that package's slice of the
 * state. When the user settings, flags and app library controllers are active, it loads the saved
 * state and creates a scope for each saved package, deleting entries that get none. Only then does
 * it start persisting the state and watching the Android and PC app library and the PMI game
 * library for installed packages that still need a scope. A client creation request goes to the
 * package's scope if one exists; otherwise it is written straight into the state. The state's
 * SyncRoot lock is taken around reads and writes of both the state and the scope dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts.Scopes;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.ShellUtils;
using Google.Protobuf;
using CreateShortcutsRequest = Google.Hpe.Service.V1.CreateShortcutsRequest;
using ShortcutType = Google.Hpe.Service.V1.CreateShortcutsRequest.Types.ShortcutType;

namespace Google.Hpe.Service.AppShortcuts;

/// <summary>
/// The same instance serves as module and controller; GetController hands it out through a scope
/// that becomes active only after start-up restore has finished.
/// </summary>
public class AppShortcutsModule : Module<BssStages.Runnable>, IAppShortcutsModule, IAppShortcutsController
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly IAppShortcutsStateStore _appShortcutsStateStore;
    private readonly IAppLibraryModule _appLibraryModule;
    private readonly IPcGameLibraryStateModule _pcGameLibraryStateModule;
    /// <summary>
    /// Keyed by package name. An entry is added when a scope is adopted and removed by the
    /// split-return callback, so a present key means the package already has a scope and must not
    /// get a second one.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAdopted<BaseAppShortcutsScope>> _shortcutsScopes = new();
    private readonly IIoOperations _ioOperations;
    private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
    /// <summary>
    /// Resolves to this module once the activation callback in the constructor has completed.
    /// </summary>
    private readonly Scoped<IAppShortcutsController> _scopedAppShortcutsController;
    /// <summary>
    /// Starts as an empty state and is replaced by the stored state during restore; each scope gets
    /// a split of one package entry from it.
    /// </summary>
    private readonly MutableProtoObservable<AppShortcutsModuleState> _appShortcutsModuleState;
    /// <summary>
    /// Shared by every scope. Start menu comes before desktop, which is the order
    /// UpdateStateFromRequestLocked fills in defaults.
    /// </summary>
    private readonly IReadOnlyList<ShortcutStrategy> _shortcutStrategies;
    private readonly IPmiGameIconManager _pmiGameIconManager;
    /// <summary>
    /// Null until the activation callback runs; scopes are built with these via the null-forgiving
    /// operator, so CreateTrackingScope must only run after that callback.
    /// </summary>
    private IUserSettingsController? _userSettingsController;
    private IPhenotypeFlagsController? _phenotypeFlagsController;

    public AppShortcutsModule(
        IAppShortcutsStateStore appShortcutsStateStore,
        IShortcutUtil shortcutUtil,
        IAppLibraryModule appLibraryModule,
        IPcGameLibraryStateModule pcGameLibraryStateModule,
        IPhenotypeModule phenotypeModule,
        IUserSettingsModule userSettingsModule,
        IRecorderModule recorderModule,
        IIoOperations ioOperations,
        AndroidGameLibraryUtils androidGameLibraryUtils,
        IPmiGameIconManager pmiGameIconManager,
        IStatePersister statePersister)
    {
        _appShortcutsStateStore = appShortcutsStateStore;
        // Checked here but not stored; it is only passed to the two strategies below.
        Require.NotNull(shortcutUtil);
        _appLibraryModule = Require.NotNull(appLibraryModule);
        _pcGameLibraryStateModule = Require.NotNull(pcGameLibraryStateModule);
        Require.NotNull(phenotypeModule);
        Require.NotNull(userSettingsModule);
        Require.NotNull(recorderModule);
        _ioOperations = Require.NotNull(ioOperations);
        _androidGameLibraryUtils = Require.NotNull(androidGameLibraryUtils);
        _pmiGameIconManager = pmiGameIconManager;
        _appShortcutsModuleState = new MutableProtoObservable<AppShortcutsModuleState>(new AppShortcutsModuleState());
        _shortcutStrategies = new List<ShortcutStrategy>
        {
            new StartMenuShortcutStrategy(shortcutUtil, recorderModule.GlobalRecorderLogger, _ioOperations),
            new DesktopShortcutStrategy(shortcutUtil, recorderModule.GlobalRecorderLogger, _ioOperations)
        };

        // All three controllers gate activation, but only the user settings and flags controllers
        // are handed to the callback.
        _scopedAppShortcutsController = WhenActive(userSettingsModule.Controller, phenotypeModule.FlagsController,
            appLibraryModule.Controller)
            .After<IUserSettingsController, IPhenotypeFlagsController>(async (userSettingsController,
                phenotypeFlagsController, cancellationToken) =>
            {
                _userSettingsController = userSettingsController;
                _phenotypeFlagsController = phenotypeFlagsController;
                // Restoration might clean up all the saved state if something isn't right.
                await Task.Run(RestoreAndCleanupSavedState, cancellationToken);
                // Started after restore, so the loaded and cleaned state, not the empty
                // placeholder, is what gets persisted.
                statePersister.Run(_appShortcutsModuleState, PersistStateAsync, cancellationToken);
            })
            .JustProvide<IAppShortcutsController>(this);

        // Observers start only once the controller is active, so packages restored from storage
        // already have scopes and are skipped as tracked.
        WhenActive(_scopedAppShortcutsController)
            .AsyncCall(RunWhileControllerActiveAsync);
    }

    /// <summary>
    /// Updates state with the newly created or updated Shortcut instance.
    /// </summary>
    private void UpdateStateFromRequestLocked(CreateShortcutsRequest request)
    {
        // The caller must hold the SyncRoot lock. Commit starts off, so a request that changes
        // nothing publishes no state change; each branch below turns it on only when it edits the
        // state.
        using var mutator = GetStateMutator(out var currentState);
        mutator.SetShouldCommit(false);
        // Example: the first request for package "p" adds an entry with its title and commits even
        // if no strategy reports a change.
        if (!currentState.AppShortcutsByPackageName.TryGetValue(request.PackageName, out var shortcuts))
        {
            shortcuts = new AppShortcuts { PackageName = request.PackageName, Title = request.Title };
            currentState.AppShortcutsByPackageName[request.PackageName] = shortcuts;
            mutator.SetShouldCommit(true);
        }

        // An empty title never clears a title already stored.
        if (!string.IsNullOrEmpty(request.Title) && shortcuts.Title != request.Title)
        {
            shortcuts.Title = request.Title;
            mutator.SetShouldCommit(true);
        }

        // Every strategy gets a default entry, even for types not requested, so after any request
        // both shortcut types exist in the map.
        foreach (var strategy in _shortcutStrategies)
        {
            if (!shortcuts.Shortcuts.TryGetValue((int)strategy.AppShortcutType, out var appShortcutDetails))
            {
                appShortcutDetails = strategy.CreateDefault();
                shortcuts.Shortcuts[(int)strategy.AppShortcutType] = appShortcutDetails;
                mutator.SetShouldCommit(true);
            }

            // Only requested types reach the strategy, which returns whether it changed the
            // details and so whether to commit.
            if (request.ShortcutType.Contains(strategy.AppShortcutType.ToShortcutType())
                && strategy.OnClientRequestReceived(appShortcutDetails))
            {
                mutator.SetShouldCommit(true);
            }
        }
    }

    /// <summary>
    /// Processes the shortcut creation request. 
    /// </summary>
    /// <param name="request">The shortcut creation request.</param>
    /// <returns>True if request has succeeded, false otherwise.</returns>
    public Task<bool> HandleShortcutsCreationRequestAsync(CreateShortcutsRequest request)
    {
        Require.NotNull(request);
        Require.NotNull(request.PackageName);
        _log.Info($"Shortcut creation request received for {request?.PackageName}. ",
            $"Requested shortcuts: {string.Join(", ", request.ShortcutType)}.");
        // The lock covers the lookup and the direct update. It is released when this method
        // returns, which can be before a scope has finished handling the request.
        using var @lock = _appShortcutsModuleState.SyncRoot.Lock();
        if (_shortcutsScopes.TryGetValue(request.PackageName, out var appShortcutsScope)
            && appShortcutsScope is not null)
        {
            return HandleAppShortcutsScopeAsync(appShortcutsScope.Scope);
        }
        else
        {
            // The entry created here is not lost: when the package later shows up in a library,
            // CreateTrackingSplitObservable finds the existing entry and the new scope takes it
            // over.
            _log.Info($"Package {request.PackageName} is not yet tracked. Updating the state directly.");
            UpdateStateFromRequestLocked(request);
            // The direct path reports success without creating any shortcut.
            return Task.FromResult(true);
        }


        async Task<bool> HandleAppShortcutsScopeAsync(BaseAppShortcutsScope appShortcutsScope)
        {
            _log.Info($"Requesting app shortcut scope to handle the request for {request.PackageName}");
            try
            {
                // Waits for the scope to become active before calling it; any exception, including
                // cancellation, is logged and turned into false.
                await WhenActive(appShortcutsScope).AsyncCall(cancellationToken => { return appShortcutsScope.HandleShortcutsCreationRequestAsync(request); });
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Exception occurred when handling shortcut creation request for",
                    $"{request.PackageName}: {e:full}");
                return false;
            }
        }
    }

    /// <summary>
    /// The caller attributes record where the mutation was requested and pass it to the lock as
    /// caller information.
    /// </summary>
    private Mutation GetStateMutator(out AppShortcutsModuleState appShortcutsModuleState,
        [CallerFilePath] string? callerFilePath = null,
        [CallerMemberName] string? callerMemberName = null,
        [CallerLineNumber] int callerLineNumber = 0)
    {
        return _appShortcutsModuleState.Mutate(out appShortcutsModuleState,
            new Lock.CallerInfo(callerFilePath, callerMemberName, callerLineNumber));
    }

    /// <summary>
    /// The three observers run side by side and each catches its own exceptions, so the combined
    /// task ends when all three loops stop.
    /// </summary>
    private Task RunWhileControllerActiveAsync(CancellationToken cancellationToken)
    {
        // Watch all android packages in the app library and create/remove shortcuts scopes for them.
        var observeAndroidAppLibraryTask = ObserveAppLibraryAppsAsync(state =>
            state.AndroidGameLibraries.Values.SelectMany(library => library.AndroidGames.Values
                    // System apps should not have shortcuts.
                    .Where(app => app.InstalledApp?.IsSystemApp == false)
                    .Select(app => app.PackageName))
                .ToHashSet(), Platform.Android,
            cancellationToken);

        // Watch all pc packages in the app library and create/remove shortcuts scopes for them.
        var observePcAppLibraryTask = ObserveAppLibraryAppsAsync(
            state => state.PcGames.Values
                .Where(app => app.InstalledGame is not null)
                .Select(app => app.PackageName).ToHashSet(), Platform.Pc,
            cancellationToken);

        // PMI packages come from a separate game library rather than the app library.
        var observePcGameLibraryTask = ObservePcGameLibraryAsync(cancellationToken);

        return Task.WhenAll(observeAndroidAppLibraryTask, observePcAppLibraryTask, observePcGameLibraryTask);
    }

    private void RestoreAndCleanupSavedState()
    {
        // Replaces the empty initial state before any scope is created, so
        // CreateTrackingSplitObservable sees the saved entries.
        _appShortcutsModuleState.Commit(_appShortcutsStateStore.LoadInitialState());
        List<string> stateCleanupList = new();
        // Packages to drop are collected here and removed after the loop under one mutator.
        foreach (var (packageName, shortcuts) in _appShortcutsModuleState.GetCurrentState()
                     .AppShortcutsByPackageName)
        {
            // Restore mode lets PC scopes be built even when the flag is off; an unsupported
            // platform such as Unset returns false, and its entry is removed.
            if (!CreateTrackingScope(packageName, shortcuts.Platform, true))
            {
                _log.Warn($"Not restoring state for package {packageName} on {shortcuts.Platform}");
                stateCleanupList.Add(packageName);
                continue;
            }

            _log.Info($"Restored state for {packageName} on {shortcuts.Platform}.");
        }

        // The state is mutated only when at least one package must go.
        if (stateCleanupList.Count > 0)
        {
            _log.Info($"Starting state cleanup for {stateCleanupList.Count} packages.");
            using var mutator = GetStateMutator(out var newState);
            foreach (var package in stateCleanupList)
            {
                newState.AppShortcutsByPackageName.Remove(package);
                _log.Info($"Removed {package} from state.");
            }
        }
    }

    /// <summary>
    /// Saves synchronously and returns an already completed task.
    /// </summary>
    private Task PersistStateAsync(AppShortcutsModuleState state)
    {
        _appShortcutsStateStore.PersistState(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Must be called with the lock free or held by the same thread. A blank entry is supplied only
    /// when none exists, so a restored or directly written entry is kept; when control comes back
    /// to the parent, the package leaves the scope dictionary.
    /// </summary>
    private MutableProtoObservable<AppShortcuts> CreateTrackingSplitObservable(string packageName)
    {
        using var @lock = _appShortcutsModuleState.SyncRoot.Lock();
        var newState = !_appShortcutsModuleState.GetCurrentState().AppShortcutsByPackageName.ContainsKey(packageName)
            ? new AppShortcuts
            {
                PackageName = packageName
            }
            : null;
        return _appShortcutsModuleState.SplitControl(
            state => state.AppShortcutsByPackageName[packageName], newState,
            (_, _) => _shortcutsScopes.TryRemove(packageName, out _));
    }

    /// <summary>
    /// Returns true only when a scope was created and adopted.
    /// </summary>
    private bool CreateTrackingScope(string packageName, Platform platform, bool isStateRestore = false)
    {
        BaseAppShortcutsScope? appShortcutsScope = null;
        var trackingSplitObservable = CreateTrackingSplitObservable(packageName);
        _log.Info($"Starting to track package {packageName} for {platform} platform.");
        switch (platform)
        {
            case Platform.Android:
                appShortcutsScope =
                    new AndroidAppShortcutsScope(trackingSplitObservable,
                        _appLibraryModule.ObservableAppLibraryModuleState, _shortcutStrategies, _ioOperations,
                        _userSettingsController!, _androidGameLibraryUtils, isStateRestore);
                break;
            case Platform.Pc:
                // A PC package that is not being restored gets a scope only when the feature flag
                // is set; a missing feature message counts as off.
                if (isStateRestore || (_phenotypeFlagsController!.Flags.AppLibraryFeature?.EnableDynastyShortcuts ??
                                       false))
                {
                    appShortcutsScope =
                        new PcAppShortcutsScope(trackingSplitObservable, _appLibraryModule.ObservableAppLibraryModuleState,
                            _shortcutStrategies, _ioOperations, _userSettingsController!, isStateRestore);
                }
                else
                {
                    _log.Info($"Platform {nameof(Platform.Pc)} is not enabled.",
                        $"Not creating scope for {packageName}.");
                }

                break;
            case Platform.Pmi:
                appShortcutsScope = new PmiAppShortcutsScope(trackingSplitObservable,
                    _pcGameLibraryStateModule.GetPcGameLibraryModuleState(), _shortcutStrategies, _ioOperations,
                    _userSettingsController!, _pmiGameIconManager, isStateRestore);
                break;
            case Platform.Unset:
            case Platform.ClamshellGames:
            default:
                _log.Warn($"Platform {platform} is not supported. Not creating scope for {packageName}.");
                break;
        }

        if (appShortcutsScope is not null)
        {
            // Adopt ties the scope to the module's lifetime; the indexer replaces any previous
            // value for the key.
            _shortcutsScopes[packageName] = Adopt(appShortcutsScope);
            _log.Info($"Created tracking scope for {packageName} for {platform}");
            return true;
        }

        // No scope will own the split, so it is handed back to the parent. During restore the
        // caller then deletes the entry.
        trackingSplitObservable.ReturnControlToParent(ReturnControlMode.Private);
        return false;
    }

    public Scoped<IAppShortcutsController> GetController()
    {
        return _scopedAppShortcutsController;
    }

    /// <summary>
    /// Returns all the packages with shortcuts created on the desktop.
    /// </summary>
    /// <returns>Returns all the package names that have a desktop shortcut created.</returns>
    public ISet<string> GetPackagesWithCreatedDesktopShortcuts()
    {
        // An empty set is returned when there is no current state.
        var appShortcutsModuleState = _appShortcutsModuleState.GetCurrentState();
        if (appShortcutsModuleState is null)
        {
            _log.Info($"No current AppShortcutsModuleState to capture desktop shortcuts from.");
            return new HashSet<string>();
        }

        // Keeps packages whose desktop entry exists and is in the Created state; packages with
        // only a Start menu shortcut are left out.
        return appShortcutsModuleState.AppShortcutsByPackageName
            .Where(pair => pair.Value?.Shortcuts != null &&
                           // Check for DESKTOP_SHORTCUT (value 2) state, and if it's CREATED (value 3).
                           pair.Value.Shortcuts.TryGetValue((int)AppShortcutType.Desktop, out var shortcut) &&
                           shortcut.State == ShortcutState.Created)
            .Select(pair => pair.Key)
            .ToHashSet();
    }

    private async Task ObserveAppLibraryAppsAsync(Func<AppLibraryModuleState, ISet<string>> appLibraryStateSelector, Platform platform, CancellationToken cancellationToken)
    {
        try
        {
            // The comparer emits only when the package set's contents change, and each emission
            // passes the whole current set, not a diff.
            await foreach (var (_, currentPackages) in _appLibraryModule.ObservableAppLibraryModuleState
                               .AllChangesOfAsync(appLibraryStateSelector, cancellationToken,
                                   (oldPackages, newPackages) => !newPackages.SetEquals(oldPackages)))
            {
                // The inner catch keeps one failed update from ending the observation loop.
                try
                {
                    ProcessAppPackages(currentPackages, platform);
                }
                catch (Exception e)
                {
                    _log.Error(
                        $"Unexpected exception when processing {platform} apps update: {e:full}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Done observing apps for {platform} platform.");
        }
        catch (Exception e)
        {
            _log.Error($"Unexpected exception when observing apps for {platform} platform: {e:full}");
        }
    }

    private async Task ObservePcGameLibraryAsync(CancellationToken cancellationToken)
    {
        try
        {
            // No custom comparer is passed here, and null package sets are skipped.
            await foreach (var (_, currentPackages) in _pcGameLibraryStateModule.GetPcGameLibraryModuleState()
                               .AllChangesOfAsync(PcGameLibraryModuleState.SelectCompletedInstallPackages, cancellationToken))
            {
                if (currentPackages is null)
                {
                    continue;
                }

                try
                {
                    ProcessAppPackages(currentPackages, Platform.Pmi);
                }
                catch (Exception e)
                {
                    _log.Error(
                        $"Unexpected exception when processing PMI apps update: {e:full}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Done observing {nameof(PcGameLibraryModuleState)}.");
        }
        catch (Exception e)
        {
            _log.Error($"Unexpected exception when observing {nameof(PcGameLibraryModuleState)}: {e:full}");
        }
    }

    /// <summary>
    /// Compares list of packages present in library and tracked scopes to update the created scopes accordingly.
    /// This will create new scopes for missing packages.
    /// </summary>
    /// <param name="currentPackages">Currently installed apps package names per install platform.</param>
    /// <param name="platform">Platform to process packages for.</param>
    private void ProcessAppPackages(IEnumerable<string> currentPackages, Platform platform)
    {
        // Holding the lock keeps the check and create pair from racing the request handler or the
        // other observers.
        using var @lock = _appShortcutsModuleState.SyncRoot.Lock();
        _log.Info($"Processing changed packages for {platform}.");

        // Packages are only added here; a package missing from the set keeps its scope, which
        // leaves the dictionary only through the split-return callback.
        foreach (var packageName in currentPackages)
        {
            if (_shortcutsScopes.ContainsKey(packageName))
            {
                _log.Info($"Package {packageName} is already tracked.");
                continue;
            } 
            // The result is ignored, so a package refused for a disabled or unsupported platform
            // is tried again on the next change.
            CreateTrackingScope(packageName, platform);
        }
    }

    /// <inheritdoc />
    public IStateObservable<AppShortcutsModuleState> ObservableAppShortcutsModuleState =>
        _appShortcutsModuleState.AsStateObservable;
}
