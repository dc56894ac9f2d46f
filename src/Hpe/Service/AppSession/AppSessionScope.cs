using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.AppSession
{
    using InputMap = Google.Hpe.Shared.V1.InputMap;

    /// <summary>
    /// One game session: it owns the game's emulator surface, launches the game for its Android user
    /// and keeps the session's state (starting, running, stopping, stopped) in the part of the module
    /// state its manager split off for it. Once stopped it hands that part back to the manager with
    /// the session's result and is invalidated; it is also stopped when its Android user or its
    /// surface goes away.
    /// </summary>
    public sealed class AppSessionScope : Scope, IAppSessionScopeTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly object _sync = new();
        private readonly MutableProtoObservable<AppSessionState> _appSessionState;
        private readonly Scoped<IEmulatorSurfaceController> _surfaceScope;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IInputMapSessionTracker _inputMapTracker;
        private readonly Scoped<IAppSessionScope> _scoped;
        private readonly Scoped<IAppSessionController> _scopedController;
        private readonly Stopwatch _runningTime = new();
        private IEmulatorSurfaceController _surfaceController;
        private Task<bool> _launchTask;
        private Task _stopTask;
        private V1.App _lastKnownPcsApp;

        private AppSessionScope(
            IEmulatorSurfacesCreator emulatorSurfacesCreator,
            LaunchGameRequest launchRequest,
            IAndroidUserController userController,
            IRecorderLogger recorderLogger,
            MutableProtoObservable<AppSessionState> appSessionState,
            Guid guid,
            ExperimentFlagSnapshot.Types.Features flags,
            IEmulatorModule emulatorModule,
            IUserSettingsModule userSettingsModule)
            : base($"{nameof(AppSessionScope)}({launchRequest.PackageName})")
        {
            Request = Require.NotNull(launchRequest);
            AndroidUserController = Require.NotNull(userController);
            _appSessionState = Require.NotNull(appSessionState);
            _emulatorModule = Require.NotNull(emulatorModule);
            AppSessionId = guid;

            _appSessionState.Mutate(state =>
            {
                state.SessionId = guid.ToString();
                state.PackageName = launchRequest.PackageName;
                state.AndroidUserToken = userController.Token;
                state.Title = launchRequest.Title;
                state.VersionName = launchRequest.VersionName;
                state.Starting = new AppSessionState.Types.Starting();
                return true;
            });

            _surfaceScope = emulatorSurfacesCreator.CreateEmulatorSurfaceScope(
                new LaunchGamePcsRequest { PackageName = launchRequest.PackageName },
                recorderLogger, 0, guid, flags);
            _inputMapTracker = new InputMapSessionTracker(userSettingsModule, launchRequest.PackageName);
            _scoped = WhenActive().JustProvide<IAppSessionScope>(this);
            _scopedController = WhenActive().JustProvide<IAppSessionController>(this);

            // However the scope ends - stopped, its user or surface gone, its manager gone - the
            // state part goes back to the manager.
            _ = StopWhenInvalidatedAsync();
        }

        public event EventHandler<IAppLaunchNotifier.AppLaunchInfo> AppLaunched;
        public event EventHandler AppLaunchFailed;
        public event EventHandler<EmulatorCrashDuringGameplayArgs> EmulatorCrashDuringGameplayDetected;
        public event EventHandler<SetAndroidResolutionArgs> AndroidResolutionChangeRequested;

        public IEmulatorSurfaceController SurfaceController => _surfaceController;

        public Scoped<IAppSessionController> ScopedController => _scopedController;

        public IStateObservable<AppSessionState> ObservableAppSessionState => _appSessionState;

        public IAndroidUserController AndroidUserController { get; }

        public string PackageName => Request.PackageName;

        public LaunchGameRequest Request { get; }

        public Task TryShowEmulatorTask { get; private set; } = Task.CompletedTask;

        public Task SetMouseInputModeTask { get; private set; } = Task.CompletedTask;

        public BackgroundTaskCollection AppExitTasks { get; } = new();

        public TimeSpan GameMonitorTimeout { get; set; } = TimeSpan.FromMinutes(1);

        public Task HandleUnexplainedExitTask { get; private set; } = Task.CompletedTask;

        public CancellationTokenSource GameMonitorCancellationTokenSource { get; } = new();

        public CancellationTokenSource AppStoppedTokenSource { get; } = new();

        public Guid AppSessionId { get; }

        public Scope AsScope() => this;

        public Scoped<IAppSessionScope> AsScoped() => _scoped;

        public IAppSessionScopeTestInterface AsAppSessionScopeTestInterface() => this;

        /// <summary>
        /// The input map the user ended the session with, or null when it is the one the session
        /// started with.
        /// </summary>
        public InputMap GetInputMapIfChanged()
        {
            if (!_inputMapTracker.CurrentInputMap.TryGetCurrentState(out var current) || current == null)
            {
                return null;
            }

            return current.Equals(_inputMapTracker.InitialInputMap) ? null : current;
        }

        /// <summary>
        /// Launches the game once; a later call for a running session brings its window up again.
        /// Reports whether the game is running.
        /// </summary>
        public async Task<bool> LaunchAsync(LaunchGameRequest request,
            IAndroidUserController androidUserController = null, bool forceLaunch = false)
        {
            bool isFirstLaunch;
            Task<bool> launchTask;
            lock (_sync)
            {
                isFirstLaunch = _launchTask == null;
                launchTask = _launchTask ??= LaunchCoreAsync();
            }

            if (!await launchTask)
            {
                return false;
            }

            if (!isFirstLaunch && _appSessionState.GetCurrentState().IsRunning())
            {
                _log.Info($"{PackageName} is already running, showing it");
                await TryShowAsync();
            }

            return _appSessionState.GetCurrentState().IsRunning();
        }

        /// <summary>
        /// Stops this session's game, recording <paramref name="reason"/>; a request for another
        /// package is ignored.
        /// </summary>
        public Task ExitAppAsync(string packageName, StoppingReason reason,
            IAndroidUserController userController = null)
        {
            if (packageName != PackageName)
            {
                _log.Warn($"not exiting {PackageName} for a request to exit {packageName}");
                return Task.CompletedTask;
            }

            return StopAsync(reason);
        }

        protected override async Task OnActivatingAsync()
        {
            (_, _surfaceController) = await AddGuardiansAsync(AndroidUserController.AsScopedController, _surfaceScope);
            _surfaceController.AppExitRequested += HandleAppExitRequested;
            _surfaceController.AndroidResolutionChangeRequested += HandleAndroidResolutionChangeRequested;
        }

        protected override Task OnActiveAsync()
        {
            HandleUnexplainedExitTask = WatchForEmulatorCrashAsync(AppStoppedTokenSource.Token);
            return Tasks.WhenAllCompletedOrAnyFaulted(
                _inputMapTracker.StartAsync(InvalidationToken),
                MirrorSurfaceStateAsync(InvalidationToken),
                HandleUnexplainedExitTask);
        }

        protected override void OnInvalidated()
        {
            if (_surfaceController != null)
            {
                _surfaceController.AppExitRequested -= HandleAppExitRequested;
                _surfaceController.AndroidResolutionChangeRequested -= HandleAndroidResolutionChangeRequested;
            }
        }

        private async Task<bool> LaunchCoreAsync()
        {
            bool launched;
            try
            {
                await WaitForActivationAsync();
                launched = await WhenActive(AndroidUserController.EnsureAndroidUserReady(),
                    _surfaceController.GetSurfaceReadyController()).AsyncReturn(
                    async (readyController, surfaceReadyController, cancellationToken) =>
                    {
                        var pcsRequest = new LaunchGamePcsRequest
                        {
                            PackageName = PackageName,
                            GuestDisplayId = surfaceReadyController.GuestDisplayId,
                        };
                        if (!await readyController.LaunchAsync(pcsRequest, cancellationToken))
                        {
                            return false;
                        }

                        SetMouseInputModeTask = surfaceReadyController.SetMouseInputModeAsync(
                            new SetMouseInputModeRequest
                            {
                                HostDisplayId = _surfaceController.ObservableEmulatorSurfaceState.GetCurrentState().HostDisplayId,
                                MouseInputMode = Request.MouseInputMode,
                            }, cancellationToken);
                        return true;
                    });
            }
            catch (Exception e) when (e is ScopeInvalidatedException or OperationCanceledException)
            {
                _log.Warn($"launch of {PackageName} abandoned: {e.Message}");
                launched = false;
            }

            if (!launched || !_appSessionState.Mutate(state =>
                {
                    if (!state.IsActive())
                    {
                        return false;
                    }

                    state.StartedTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    state.Running = new AppSessionState.Types.Running();
                    return true;
                }))
            {
                _log.Warn($"failed to launch {PackageName}");
                AppLaunchFailed?.Invoke(this, EventArgs.Empty);
                await StopAsync(StoppingReason.Unknown);
                return false;
            }

            _runningTime.Start();
            UpdateLastKnownPcsApp();
            _log.Info($"{PackageName} is running, session {AppSessionId}");
            await TryShowAsync();
            AppLaunched?.Invoke(this, new IAppLaunchNotifier.AppLaunchInfo(AndroidUserController, PackageName));
            return true;
        }

        /// <summary>Shows the session's window in the mode and with the title of the request.</summary>
        private Task<bool> TryShowAsync()
        {
            var showTask = WhenActive(_surfaceController.GetSurfaceReadyController()).AsyncReturn(
                (surfaceReadyController, _) => surfaceReadyController.ShowAsync(new ShowWindowRequest
                {
                    AppTitle = Request.Title,
                    VmWindowMode = Request.VmWindowMode,
                }));
            TryShowEmulatorTask = showTask;
            return showTask;
        }

        private Task StopAsync(StoppingReason reason)
        {
            lock (_sync)
            {
                return _stopTask ??= StopCoreAsync(reason);
            }
        }

        private async Task StopCoreAsync(StoppingReason reason)
        {
            // Off the caller's thread, so the manager's return handling never runs under _sync.
            await Task.Yield();
            bool wasRunning = false;
            _appSessionState.Mutate(state =>
            {
                wasRunning = state.IsRunning();
                state.Stopping = new AppSessionState.Types.Stopping { StoppingReason = reason };
                return true;
            });
            _log.Info($"stopping {PackageName}, reason {reason}");
            _runningTime.Stop();
            UpdateLastKnownPcsApp();
            AppStoppedTokenSource.Cancel();
            GameMonitorCancellationTokenSource.Cancel();

            if (wasRunning)
            {
                try
                {
                    await WhenActive(AndroidUserController.IfAndroidUserReady()).AsyncReturn(
                        (readyController, _) => readyController.ExitCurrentAppAsync(new ExitGameRequest()));
                }
                catch (ScopeInvalidatedException)
                {
                    _log.Info($"{PackageName} not exited in the guest: its user or this session is gone");
                }
            }

            _surfaceController?.Destroy();

            _appSessionState.Mutate(state =>
            {
                state.Stopped = new AppSessionState.Types.Stopped();
                return true;
            });
            _appSessionState.ReturnControlToParent(ReturnControlMode.ClearState, new AppSessionStateReturnContext
            {
                Result = wasRunning
                    ? AppSessionState.Types.Stopped.Types.Result.Ok
                    : AppSessionState.Types.Stopped.Types.Result.ExitedEarly,
                SessionDurationSeconds = (long)_runningTime.Elapsed.TotalSeconds,
                LastKnownPcsAppState = _lastKnownPcsApp,
            });
            Invalidate();
        }

        /// <summary>
        /// Keeps the game's app as the Android user's state in the guest last reported it; the
        /// state of a user that is gone leaves the last one in place.
        /// </summary>
        private void UpdateLastKnownPcsApp()
        {
            var app = AndroidUserController.AndroidUserState.GetCurrentState()?.PcsAndroidUserState?.Apps?.InstalledApps
                .FirstOrDefault(installed => installed.PackageName == PackageName);
            _lastKnownPcsApp = app ?? _lastKnownPcsApp;
        }

        private async Task StopWhenInvalidatedAsync()
        {
            await WaitForInvalidationAsync();
            await StopAsync(StoppingReason.Unknown);
        }

        /// <summary>
        /// While the game runs, an emulator that stops for an unhealthy reason has crashed under the game: that is
        /// reported and ends the session.
        /// </summary>
        private async Task WatchForEmulatorCrashAsync(CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var (_, stopping) in _emulatorModule.ObservableEmulatorState.LatestChangesOfAsync(
                                   state => state.Stopping, cancellationToken))
                {
                    if (stopping == null || !_appSessionState.GetCurrentState().IsRunning())
                    {
                        continue;
                    }

                    if (KiwiEmulator.ProtoExtensions.IsUnhealthyStoppingReason(stopping.StoppingReason))
                    {
                        _log.Warn($"emulator crashed while {PackageName} was running: {stopping.StoppingReason}");
                        EmulatorCrashDuringGameplayDetected?.Invoke(this,
                            new EmulatorCrashDuringGameplayArgs(PackageName, stopping.ExitCode));
                        AppExitTasks.Add(StopAsync(StoppingReason.EmulatorCrashed));
                        return;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        /// <summary>The session's state carries its surface's state.</summary>
        private async Task MirrorSurfaceStateAsync(CancellationToken cancellationToken)
        {
            await foreach (var (_, surfaceState) in _surfaceController.ObservableEmulatorSurfaceState
                               .AllChangesAsync(cancellationToken))
            {
                _appSessionState.Mutate(state =>
                {
                    state.SurfaceState = surfaceState;
                    return true;
                });
            }
        }

        private void HandleAppExitRequested(object? sender, AppExitRequestedArgs args)
        {
            AppExitTasks.Add(StopAsync(StoppingReason.PlayerStopped));
        }

        private void HandleAndroidResolutionChangeRequested(object? sender, SetAndroidResolutionArgs args)
        {
            AndroidResolutionChangeRequested?.Invoke(this, args);
        }

        /// <summary>
        /// Creates the session scopes; each is adopted by the surfaces creator of its manager, so it
        /// ends with that manager.
        /// </summary>
        public sealed class Factory : IAppSessionScope.IFactory
        {
            private readonly IEmulatorModule _emulatorModule;
            private readonly IUserSettingsModule _userSettingsModule;

            public Factory(IEmulatorModule emulatorModule, IUserSettingsModule userSettingsModule)
            {
                _emulatorModule = Require.NotNull(emulatorModule);
                _userSettingsModule = Require.NotNull(userSettingsModule);
            }

            public IAppSessionScope Create(
                IEmulatorSurfacesCreator emulatorSurfacesModuleRef,
                LaunchGameRequest launchRequest,
                IAndroidUserController userController,
                IRecorderLogger recorderLogger,
                MutableProtoObservable<AppSessionState> appSessionState,
                Guid guid,
                ExperimentFlagSnapshot.Types.Features flags)
            {
                var scope = new AppSessionScope(emulatorSurfacesModuleRef, launchRequest, userController,
                    recorderLogger, appSessionState, guid, flags, _emulatorModule, _userSettingsModule);
                emulatorSurfacesModuleRef.HostScope.Adopt(scope);
                return scope;
            }
        }
    }
}
