/*
 * Hands out one shared app session manager and picks either a multi-window or a single-window
 * implementation. GetSessionManagerAsync first awaits the multi-window decision and resolves the
 * Kiwi emulator module. That decision depends on the experiment features and on the graphics API
 * that the resolved graphics settings report. Only then does it take the lock and either reuse the
 * held manager or replace it. A held manager is reused while its scope is active and its type
 * matches the decision, and replacing it is refused while it still runs sessions. Stopped-session
 * events from the current manager are raised again from this object.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using Google.Hpe.Service.KiwiEmulator;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.Util;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Service.V1;
using System.Windows.Threading;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Shared.V1;
using Google.Play.Games.DIUtils;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using ExperimentFlagSnapshot = Google.Hpe.Shared.V1.ExperimentFlagSnapshot;

namespace Google.Hpe.Service.AppSession
{
    public sealed class AppSessionManagerManager : ScopeHosted, IAppSessionManagerManager
    {
        /// <summary>
        /// These resolvables are resolved on demand: the graphics adapter and the Kiwi module on
        /// every GetSessionManagerAsync call, and the surface scope factory and trace module only
        /// when a new manager is built.
        /// </summary>
        private readonly IResolvable<IGraphicsSettingsAdapter> _graphicsSettingsAdapterResolvable;
        private readonly ISystemEventsListener _systemEventsListener;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IAppSessionScope.IFactory _appSessionScopeFactory;
        private readonly IResolvable<IKiwiEmulatorModule> _kiwiEmulatorModuleResolvable;
        private readonly IMultiWindowFlags _multiWindowFlags;
        /// <summary>
        /// Handed unchanged to whichever manager gets built; only the internal constructor sets it.
        /// </summary>
        private readonly Func<IEmulatorSurfacesCreator> _emulatorSurfacesCreatorCreator;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly Dispatcher _mainThreadDispatcher;
        private readonly IResolvable<IBackgroundTraceModule> _backgroundTraceModuleResolvable;
        private readonly IResolvable<EmulatorSurfaceScope.Factory> _emulatorSurfaceScopeFactoryResolvable;
        /// <summary>
        /// The manager currently held, wrapped by Adopt; it is read and replaced under
        /// _appSessionManagerLock in GetSessionManager, and Dispose invalidates it.
        /// </summary>
        private IAdopted<IAppSessionManager> _appSessionManager;
        /// <summary>
        /// Guards the check-and-replace of _appSessionManager so that concurrent callers cannot
        /// each build their own manager.
        /// </summary>
        private readonly object _appSessionManagerLock = new object();

        public AppSessionManagerManager(
            IResolvable<IGraphicsSettingsAdapter> graphicsSettingsAdapterResolvable,
            ISystemEventsListener systemEventsListener,
            IEmulatorModule emulatorModule,
            IAppSessionScope.IFactory appSessionScopeFactory,
            IResolvable<IKiwiEmulatorModule> kiwiEmulatorModuleResolvable,
            IBattlestarEnvironment battlestarEnvironment,
            IMultiWindowFlags multiWindowFlags,
            Dispatcher mainThreadDispatcher,
            IResolvable<IBackgroundTraceModule> backgroundTraceModuleResolvable,
            IResolvable<EmulatorSurfaceScope.Factory> emulatorSurfaceScopeFactoryResolvable)
        {
            // Each argument goes through Require.NotNull, and its return value is what gets
            // stored.
            _systemEventsListener = Require.NotNull(systemEventsListener);
            _emulatorModule = Require.NotNull(emulatorModule);
            _graphicsSettingsAdapterResolvable = Require.NotNull(graphicsSettingsAdapterResolvable);
            _appSessionScopeFactory = Require.NotNull(appSessionScopeFactory);
            _kiwiEmulatorModuleResolvable = Require.NotNull(kiwiEmulatorModuleResolvable);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _multiWindowFlags = Require.NotNull(multiWindowFlags);
            _mainThreadDispatcher = Require.NotNull(mainThreadDispatcher);
            _backgroundTraceModuleResolvable = Require.NotNull(backgroundTraceModuleResolvable);
            _emulatorSurfaceScopeFactoryResolvable = Require.NotNull(emulatorSurfaceScopeFactoryResolvable);
        }

        /// <summary>
        /// Takes the surfaces creator factory instead of the system events listener; it stores the
        /// other dependencies the same way.
        /// </summary>
        internal AppSessionManagerManager(
            Func<IEmulatorSurfacesCreator> emulatorSurfacesCreatorCreator,
            IResolvable<IGraphicsSettingsAdapter> graphicsSettingsAdapterResolvable,
            IEmulatorModule emulatorModule,
            IAppSessionScope.IFactory appSessionScopeFactory,
            IResolvable<IKiwiEmulatorModule> kiwiEmulatorModuleResolvable,
            IBattlestarEnvironment battlestarEnvironment,
            IMultiWindowFlags multiWindowFlags,
            Dispatcher mainThreadDispatcher,
            IResolvable<IBackgroundTraceModule> backgroundTraceModuleResolvable,
            IResolvable<EmulatorSurfaceScope.Factory> emulatorSurfaceScopeFactoryResolvable)
        {
            _emulatorSurfacesCreatorCreator = Require.NotNull(emulatorSurfacesCreatorCreator);
            _emulatorModule = Require.NotNull(emulatorModule);
            _graphicsSettingsAdapterResolvable = Require.NotNull(graphicsSettingsAdapterResolvable);
            _appSessionScopeFactory = Require.NotNull(appSessionScopeFactory);
            _kiwiEmulatorModuleResolvable = Require.NotNull(kiwiEmulatorModuleResolvable);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _multiWindowFlags = Require.NotNull(multiWindowFlags);
            _mainThreadDispatcher = Require.NotNull(mainThreadDispatcher);
            _backgroundTraceModuleResolvable = Require.NotNull(backgroundTraceModuleResolvable);
            _emulatorSurfaceScopeFactoryResolvable = Require.NotNull(emulatorSurfaceScopeFactoryResolvable);
        }

        /// <summary>
        /// Raised with this instance as sender whenever the current manager reports a stopped
        /// session.
        /// </summary>
        public event EventHandler<AppSessionStoppedArgs> AppSessionStopped;

        /// <summary>
        /// Asks the same multi-window question that GetSessionManagerAsync asks, using the
        /// controller's current flags.
        /// </summary>
        public Task<bool> IsMultiWindowEnabledAsync(IPhenotypeFlagsController phenotypeFlagsController) =>
            IsMultiWindowEnabledAsync(phenotypeFlagsController.Flags);

        public async Task<IAppSessionManager> GetSessionManagerAsync(
            ExperimentFlagSnapshot snapshot,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState,
            ConfirmAppExitHandler confirmAppExitHandler)
        {
            // Both awaits finish before the lock is taken, so the locked section below stays
            // synchronous.
            var isMultiWindowEnabled = await IsMultiWindowEnabledAsync(snapshot.Features);
            var kiwiEmulatorModule =
                await ResolveAsync<IKiwiEmulatorModule, EmulatorCompatible>(
                    _kiwiEmulatorModuleResolvable, _kiwiEmulatorModuleResolvable);

            return GetSessionManager(snapshot, isMultiWindowEnabled, kiwiEmulatorModule, appSessionModuleState, confirmAppExitHandler);
        }

        private IAppSessionManager GetSessionManager(
            ExperimentFlagSnapshot snapshot,
            bool isMultiWindowEnabled,
            IKiwiEmulatorModule kiwiEmulatorModule,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState,
            ConfirmAppExitHandler confirmAppExitHandler)
        {
            IAppSessionManager GetSessionManagerInternal()
            {
                // A null wrapper or an inactive scope skips the reuse checks and goes straight to
                // building a new manager.
                var current = _appSessionManager;
                if (current?.Scope is { IsActive: true } scope)
                {
                    // Reuse happens only when the held type agrees with the decision: Multiple
                    // with multi-window on, or any other type with it off. For example, a Single
                    // manager with isMultiWindowEnabled false compares false == false and is
                    // returned.
                    if ((scope.ManagerType == ManagerType.Multiple) == isMultiWindowEnabled)
                    {
                        return scope;
                    }

                    // A type mismatch with one or more running sessions throws, rather than
                    // invalidating a manager that still hosts them.
                    if (scope.NumAppSessions > 0)
                    {
                        throw new InvalidOperationException(
                            $"trying to dispose {nameof(IAppSessionManager)} with active sessions running");
                    }

                    // Unsubscribing before invalidating stops the old manager's stopped events
                    // from reaching AppSessionStopped.
                    scope.AppSessionStopped -= HandleAppSessionStopped;
                    _appSessionManager.Invalidate();
                }

                // The multi-window manager also gets the window cap from
                // MultiWindowFeature.MaxNumWindows. The single one gets the environment, the
                // main-thread dispatcher and the background trace module. The surface scope
                // factory or the trace module is resolved here, once for each new manager.
                IAppSessionManager appSessionManager = isMultiWindowEnabled
                    ? new MultiAppSessionManager(
                        _appSessionScopeFactory,
                        _emulatorModule,
                        _systemEventsListener,
                        kiwiEmulatorModule,
                        appSessionModuleState,
                        snapshot.Features.MultiWindowFeature.MaxNumWindows,
                        _emulatorSurfacesCreatorCreator,
                        confirmAppExitHandler,
                        _emulatorSurfaceScopeFactoryResolvable.Resolve())
                    : new SingleAppSessionManager(
                        _appSessionScopeFactory,
                        kiwiEmulatorModule,
                        _emulatorModule,
                        _systemEventsListener,
                        appSessionModuleState,
                        confirmAppExitHandler,
                        _emulatorSurfacesCreatorCreator,
                        _battlestarEnvironment,
                        _mainThreadDispatcher,
                        _backgroundTraceModuleResolvable.Resolve());

                // Subscribing before storing means every stopped event from the new manager is
                // forwarded.
                appSessionManager.AppSessionStopped += HandleAppSessionStopped;
                _appSessionManager = Adopt(appSessionManager);
                return appSessionManager;
            }

            // The using block disposes what Lock.On returns even when GetSessionManagerInternal
            // throws, and the whole check-and-replace runs inside it.
            using (Lock.On(_appSessionManagerLock))
            {
                return GetSessionManagerInternal();
            }
        }

        /// <summary>
        /// Resolves the graphics adapter and asks it for graphics settings based on the Kiwi, Nexus
        /// and gfxstream performance features. The multi-window flags then decide from the
        /// multi-window feature and the selected graphics API type.
        /// </summary>
        private async Task<bool> IsMultiWindowEnabledAsync(ExperimentFlagSnapshot.Types.Features features)
        {
            var graphicsSettingsAdapter =
                await ResolveAsync<IGraphicsSettingsAdapter, EmulatorCompatible>(
                    _graphicsSettingsAdapterResolvable, _graphicsSettingsAdapterResolvable);

            var graphicsSettings = await graphicsSettingsAdapter.GetGraphicsSettingAsync(
                features.KiwiEmulatorFeature,
                features.NexusFeature,
                features.GfxstreamPerformanceFeature);

            return _multiWindowFlags.IsMultiWindowEnabled(
                features.MultiWindowFeature,
                graphicsSettings.GraphicsStackSelectionInfo.GraphicsApiType);
        }

        /// <summary>
        /// Raises the event again with this object as sender, so subscribers see this instance
        /// rather than the inner manager; with no subscribers, the null-conditional call does
        /// nothing.
        /// </summary>
        private void HandleAppSessionStopped(object sender, AppSessionStoppedArgs e) =>
            AppSessionStopped?.Invoke(this, e);

        /// <summary>
        /// Invalidates the currently held manager, if there is one, and does not take
        /// _appSessionManagerLock.
        /// </summary>
        public void Dispose() => _appSessionManager?.Invalidate();
    }
}
