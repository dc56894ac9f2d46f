/*
 * Hands out one emulator surface controller scope that is shared across calls. The interface
 * method returns the cached scope while it is still valid. Otherwise it builds a new
 * LegacyEmulatorSurfaceScope from the injected modules plus the logger, session id and flags of
 * the current call, adopts it and caches its controller. Arguments passed in a call that finds a
 * valid cache have no effect, so later sessions reuse the surface built with the first caller's
 * values.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AppSession.EmulatorSurface;

public class LegacyEmulatorSurfacesCreator : ScopeHosted, IEmulatorSurfacesCreator
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Service.KiwiEmulator.IKiwiEmulatorModule _kiwiEmulatorModule;
    private readonly IEmulatorModule _emulatorModule;
    private readonly Google.Hpe.Utils.ISystemEventsListener _systemEventsListener;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly System.Windows.Threading.Dispatcher _mainThreadDispatcher;
    private readonly IBackgroundTraceModule _backgroundTraceModule;

    /// <summary>
    /// Starts out invalidated, so the first call to CreateEmulatorSurfaceScope always builds a
    /// scope.
    /// </summary>
    private Scoped<IEmulatorSurfaceController> _singletonController = Scoped<IEmulatorSurfaceController>.Invalidated;

    public LegacyEmulatorSurfacesCreator(
        Service.KiwiEmulator.IKiwiEmulatorModule kiwiEmulatorModule,
        IEmulatorModule emulatorModule,
        ISystemEventsListener systemEventsListener,
        IBattlestarEnvironment battlestarEnvironment,
        System.Windows.Threading.Dispatcher mainThreadDispatcher,
        IBackgroundTraceModule backgroundTraceModule
    )
    {
        this._kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
        this._emulatorModule = Require.NotNull(emulatorModule);
        this._systemEventsListener = Require.NotNull(systemEventsListener);
        this._battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        this._mainThreadDispatcher = Require.NotNull(mainThreadDispatcher);
        this._backgroundTraceModule = Require.NotNull(backgroundTraceModule);
    }

    Scoped<IEmulatorSurfaceController> IEmulatorSurfacesCreator.CreateEmulatorSurfaceScope(
        LaunchGamePcsRequest launchGamePcsRequest,
        IRecorderLogger recorderLogger,
        long unusedMonitorHandle,
        Guid appSessionId,
        ExperimentFlagSnapshot.Types.Features flags
    )
    {
        // Reuse ignores this call's arguments; for example, a second call with a new appSessionId
        // gets the controller built for the first session id.
        if (_singletonController.IsValid)
        {
            _log.Info($"returning valid surface scope");
            return _singletonController;
        }

        // The cache is replaced only when the previous controller is no longer valid, so at most
        // one valid controller is kept here at any time.
        _singletonController = CreateEmulatorSurfaceScopeImpl(recorderLogger, appSessionId, flags);

        return _singletonController;
    }

    private Scoped<IEmulatorSurfaceController> CreateEmulatorSurfaceScopeImpl(
        IRecorderLogger recorderLogger,
        Guid appSessionId,
        ExperimentFlagSnapshot.Types.Features flags
    )
    {
        _log.Info($"creating new valid surface scope");
        
        LegacyEmulatorSurfaceScope surfaceScope =
            new LegacyEmulatorSurfaceScope(
                recorderLogger,
                _emulatorModule,
                _kiwiEmulatorModule,
                _backgroundTraceModule,
                _systemEventsListener,
                flags,
                _battlestarEnvironment,
                _mainThreadDispatcher,
                appSessionId
            );
        // Registers the new scope with this host through Adopt before its controller is handed
        // out.
        this.Adopt(surfaceScope);

        // This controller is the value that later calls check with IsValid to decide whether to
        // build a new scope.
        return surfaceScope.GetSurfaceController();
    }
}
