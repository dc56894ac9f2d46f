using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.UI;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Entry point for app sessions: launches a game through the session manager that the current
    /// flags choose, keeps the sessions by package and Android user while they live, publishes
    /// their state, and passes on their launch, crash and stop events.
    /// </summary>
    public sealed class AppSessionModule : Module<Visible>, IAppSessionModule, IAppSessionController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly MutableProtoObservable<AppSessionModuleState> _appSessionModuleState =
            new(new AppSessionModuleState());
        private readonly ConcurrentDictionary<AppSessionKey, IAppSessionScope> _appSessions = new();
        private readonly IAppSessionManagerManager _appSessionManagerManager;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly GameControlsUploader _gameControlsUploader;
        private readonly ConfirmAppExitHandler _confirmAppExitHandler;

        public AppSessionModule(
            IAppSessionManagerManager appSessionManagerManager,
            IPhenotypeModule phenotypeModule,
            IDialogService dialogService,
            GameControlsUploader gameControlsUploader)
        {
            _appSessionManagerManager = Host(Require.NotNull(appSessionManagerManager));
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _gameControlsUploader = Host(Require.NotNull(gameControlsUploader));
            _confirmAppExitHandler = new ConfirmAppExitHandler(Require.NotNull(dialogService));
            _appSessionManagerManager.AppSessionStopped += (_, args) => AppSessionStopped?.Invoke(this, args);
        }

        public event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        public event EventHandler<EmulatorCrashDuringGameplayArgs> EmulatorCrashDuringGameplayDetected;
        public event EventHandler<IAppLaunchNotifier.AppLaunchInfo> AppLaunched;
        public event EventHandler AppLaunchFailed;

        public IStateObservable<AppSessionModuleState> ObservableAppSessionModuleState => _appSessionModuleState;

        public IAppSessionController Controller => this;

        public IEmulatorSurfaceController GetSurfaceController(string packageName, AndroidUserToken userToken) =>
            _appSessions.TryGetValue(new AppSessionKey(packageName, userToken), out var scope)
                ? scope.SurfaceController
                : null;

        /// <summary>The live session of <paramref name="key"/>, or an invalidated scope when there is none.</summary>
        public Scoped<IAppSessionScope> GetAppSessionScope(AppSessionKey key) =>
            _appSessions.TryGetValue(key, out var scope) ? scope.AsScoped() : Scoped<IAppSessionScope>.Invalidated;

        /// <summary>
        /// Launches the game of <paramref name="request"/> for the Android user, or brings up its
        /// running session; reports whether the game runs. Without an Android user nothing is
        /// launched.
        /// </summary>
        public async Task<bool> LaunchAsync(LaunchGameRequest request,
            IAndroidUserController androidUserController = null, bool forceLaunch = false)
        {
            Require.NotNull(request);
            if (androidUserController == null)
            {
                _log.Warn($"not launching {request.PackageName}: no Android user");
                AppLaunchFailed?.Invoke(this, EventArgs.Empty);
                return false;
            }

            var flags = await WhenActive(_phenotypeModule.FlagsController).BlockingReturn(f => f.Flags);
            var manager = await _appSessionManagerManager.GetSessionManagerAsync(
                new ExperimentFlagSnapshot { Features = flags }, _appSessionModuleState, _confirmAppExitHandler);
            _appSessionModuleState.Mutate(state =>
            {
                var isMultiWindowEnabled = manager.ManagerType == ManagerType.Multiple;
                if (state.IsMultiWindowEnabled == isMultiWindowEnabled)
                {
                    return false;
                }

                state.IsMultiWindowEnabled = isMultiWindowEnabled;
                return true;
            });

            var (scope, scopeState) = await manager.GetOrCreateAppSessionScopeAsync(request, androidUserController,
                androidUserController.RecorderLogger, forceLaunch, Guid.NewGuid(), flags);
            _log.Info($"launch of {request.ToAppSessionKey(androidUserController.Token)}: {scopeState}");
            switch (scopeState)
            {
                case AppSessionScopeState.NewSession:
                    Track(request.ToAppSessionKey(androidUserController.Token), scope);
                    return await scope.LaunchAsync(request, androidUserController, forceLaunch);
                case AppSessionScopeState.ExistingSession:
                    return await scope.LaunchAsync(request, androidUserController, forceLaunch);
                default:
                    AppLaunchFailed?.Invoke(this, EventArgs.Empty);
                    return false;
            }
        }

        /// <summary>
        /// Stops the session of <paramref name="packageName"/> for <paramref name="userController"/>,
        /// or for any Android user when it is null.
        /// </summary>
        public Task ExitAppAsync(string packageName, StoppingReason reason,
            IAndroidUserController userController = null)
        {
            var sessions = _appSessions
                .Where(pair => pair.Key.PackageName == packageName &&
                               (userController == null || pair.Key.UserToken == userController.Token))
                .Select(pair => pair.Value.ExitAppAsync(packageName, reason, userController))
                .ToList();
            if (sessions.Count == 0)
            {
                _log.Info($"no session of {packageName} to exit");
            }

            return Task.WhenAll(sessions);
        }

        /// <summary>
        /// Keeps <paramref name="scope"/> under <paramref name="key"/> and passes on its events until
        /// it ends; then its changed controls are handed to the uploader.
        /// </summary>
        private void Track(AppSessionKey key, IAppSessionScope scope)
        {
            _appSessions[key] = scope;
            scope.AppLaunched += OnAppLaunched;
            scope.AppLaunchFailed += OnAppLaunchFailed;
            scope.EmulatorCrashDuringGameplayDetected += OnEmulatorCrashDuringGameplayDetected;
            _ = UntrackWhenInvalidatedAsync(key, scope);
        }

        private async Task UntrackWhenInvalidatedAsync(AppSessionKey key, IAppSessionScope scope)
        {
            await scope.AsScope().WaitForInvalidationAsync();
            scope.AppLaunched -= OnAppLaunched;
            scope.AppLaunchFailed -= OnAppLaunchFailed;
            scope.EmulatorCrashDuringGameplayDetected -= OnEmulatorCrashDuringGameplayDetected;
            // A newer session of the same key may already stand in its place.
            _appSessions.TryRemove(new(key, scope));
            _gameControlsUploader.HandleAppSessionEnded(scope);
        }

        private void OnAppLaunched(object? sender, IAppLaunchNotifier.AppLaunchInfo info) =>
            AppLaunched?.Invoke(this, info);

        private void OnAppLaunchFailed(object? sender, EventArgs args) => AppLaunchFailed?.Invoke(this, args);

        private void OnEmulatorCrashDuringGameplayDetected(object? sender, EmulatorCrashDuringGameplayArgs args) =>
            EmulatorCrashDuringGameplayDetected?.Invoke(this, args);
    }
}
