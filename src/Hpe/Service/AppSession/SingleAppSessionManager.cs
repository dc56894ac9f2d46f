/*
 * Keeps at most one game session, held in a volatile field and guarded by a lock for creation and
 * teardown. A launch first decides, without the lock, whether nothing is running, the same game
 * for the same user is already running, or the running game must be exited after asking the user.
 * Only the first case and a confirmed exit go on to create a scope. Creation adds a state entry to
 * the shared AppSessionModuleState and splits it off to the new scope with OnScopeReturn as the
 * return callback, which clears the field and raises AppSessionStopped.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;


using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Single app session implementation for <see cref="IAppSessionManager"/>.
    /// 
    /// Supports launching and tracking a single <see cref="IAppSessionScope"/> scope instance. Only a single
    /// game session can run at a given time.
    /// 
    /// This implementation is going to be replaced by <see cref="MultiAppSessionManager"/> in a later iteration
    /// once multiple concurrent game sessions is supported.
    /// </summary>
    internal sealed class SingleAppSessionManager : Scope, IAppSessionManager
    {
        private readonly IAppSessionScope.IFactory _factory;
        private readonly MutableProtoObservable<AppSessionModuleState> _appSessionModuleState;
        private readonly IEmulatorSurfacesCreator _emulatorSurfacesCreator;
        private readonly ConfirmAppExitHandler _confirmAppExitHandler;
        /// <summary>
        /// Volatile so reads outside the lock see the latest scope. Null means no session; the
        /// field is set only in CreateNewScope and cleared only in OnScopeReturn.
        /// </summary>
        private volatile IAppSessionScope _scope;
        private readonly object _lock = new object();

        public SingleAppSessionManager(
            IAppSessionScope.IFactory factory,
            IKiwiEmulatorModule kiwiEmulatorModule,
            IEmulatorModule emulatorModule,
            ISystemEventsListener systemEventsListener,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState,
            ConfirmAppExitHandler confirmAppExitHandler,
            Func<IEmulatorSurfacesCreator> surfacesCreatorCreator,
            IBattlestarEnvironment battlestarEnvironment,
            Dispatcher mainThreadDispatcher,
            IBackgroundTraceModule backgroundTraceModule)
        {
            _factory = Require.NotNull(factory);
            _appSessionModuleState = Require.NotNull(appSessionModuleState);
            _confirmAppExitHandler = Require.NotNull(confirmAppExitHandler);

            // The supplied factory wins when it exists and returns non-null. Otherwise the legacy
            // creator is built, and only on that path are its arguments required to be non-null,
            // with battlestarEnvironment exempt.
            var surfacesCreator = surfacesCreatorCreator != null ? surfacesCreatorCreator() : null;
            if (surfacesCreator == null)
            {
                surfacesCreator = new LegacyEmulatorSurfacesCreator(
                    Require.NotNull(kiwiEmulatorModule),
                    Require.NotNull(emulatorModule),
                    Require.NotNull(systemEventsListener),
                    battlestarEnvironment,
                    Require.NotNull(mainThreadDispatcher),
                    Require.NotNull(backgroundTraceModule));
            }
            
            // Every scope created later receives the instance returned by Host.
            _emulatorSurfacesCreator = Host(surfacesCreator);
        }

        /// <inheritdoc />
        public event EventHandler<AppSessionStoppedArgs> AppSessionStopped;

        public ManagerType ManagerType { get { return ManagerType.Single; } }

        /// <summary>
        /// A scope that is set but no longer valid counts as 0, even before OnScopeReturn clears
        /// the field.
        /// </summary>
        public int NumAppSessions => (_scope?.AsScope().IsValid == true) ? 1 : 0;

        async Task<AppSessionScopeCreateResult> IAppSessionManager.GetOrCreateAppSessionScopeAsync(
            LaunchGameRequest request, IAndroidUserController userController, IRecorderLogger recorderLogger,
            bool forceLaunch, Guid appSessionId, ExperimentFlagSnapshot.Types.Features flags)
        {
            _log.Debug($"Attempting to create a new session scope.");

            var appSessionKey = request.ToAppSessionKey(userController.Token);
            // The helper returns one of four outcomes; only NoGameRunning and OldGameExited reach
            // scope creation, and any other value throws in the default branch.
            var requestHandlingResult = await CancelOrExitCurrentGameIfNeededAsync(appSessionKey, forceLaunch);

            switch(requestHandlingResult)
            {
                case CurrentGameExitResult.OldGameExited:
                case CurrentGameExitResult.NoGameRunning:
                    _log.Debug($"creating a new scope");
                    break;
                case CurrentGameExitResult.UserDeclinedToSwitch:
                    _log.Debug($"user does not want to switch, continue with existing scope");
                    return new AppSessionScopeCreateResult(_scope, AppSessionScopeState.UserDeclinedToSwitch);
                case CurrentGameExitResult.SameGameRunning:
                    _log.Debug($"same game running, not creating a new scope");
                    return new AppSessionScopeCreateResult(_scope, AppSessionScopeState.ExistingSession);
                default:
                    throw new InvalidOperationException($"invalid return code from CancelOrExitCurrentGameIfNeeded");
            }

            return CreateNewScope(request, userController, recorderLogger, appSessionId, flags);
        }

        async Task IAppSessionManager.ExitSessionForScopeAsync(
            IAppSessionScope scope, StoppingReason reason)
        {
            // Only the current scope's package may be exited. With no current scope the comparison
            // is against null, so a scope that has a package name is skipped.
            if (scope.PackageName != _scope?.PackageName)
            {
                _log.Warn($"not exiting current scope, does not match requested PackageName");
                return;
            }

            await ((IAppSessionController)scope).ExitAppAsync(scope.PackageName, reason);
        }

        private AppSessionScopeCreateResult CreateNewScope(
            LaunchGameRequest request, IAndroidUserController userController, IRecorderLogger recorderLogger,
            Guid appSessionId, ExperimentFlagSnapshot.Types.Features flags)
        {
            // Same lock as OnScopeReturn, so the field can't be cleared between the null check and
            // the assignment below.
            using var _ = Lock.On(_lock);
            // Any scope that OnScopeReturn has not cleared yet, even an invalidated one, is
            // reported as ExistingSession rather than replaced.
            if (_scope != null)
            {
                return new AppSessionScopeCreateResult(_scope, AppSessionScopeState.ExistingSession);
            }

            var id = appSessionId.ToString();

            // The entry keyed by the Guid string must exist before the split selects
            // AppSessionStates[id] for the new scope.
            using (_appSessionModuleState.Mutate(out var appSessionModuleState))
            {
                appSessionModuleState.AppSessionStates.Add(
                    id, new AppSessionState());
            }

            _scope = _factory.Create(_emulatorSurfacesCreator, request, userController, recorderLogger,
                _appSessionModuleState.SplitControl(s => s.AppSessionStates[id], onReturn: OnScopeReturn),
                appSessionId, flags);

            return new AppSessionScopeCreateResult(_scope, AppSessionScopeState.NewSession);
        }


        /// <summary>
        /// Return callback of the split. It runs under the lock, clears the field so the next
        /// launch sees no game, and raises AppSessionStopped while still holding the lock, always
        /// reporting 0 active sessions.
        /// </summary>
        private void OnScopeReturn(object o, object returnContext)
        {
            using var _ = Lock.On(_lock);
            _scope = null;
            var context = (AppSessionStateReturnContext)returnContext;
            AppSessionStopped?.Invoke(this, new AppSessionStoppedArgs
            {
                LastKnownPcsAppState = context.LastKnownPcsAppState,
                Result = context.Result,
                SessionDurationSeconds = context.SessionDurationSeconds,
                NumActiveSessions = 0
            });
        }

        private async Task<CurrentGameExitResult> CancelOrExitCurrentGameIfNeededAsync(AppSessionKey appSessionKey, bool forceLaunch)
        {
            // An invalidated scope is treated like no scope, so a new launch proceeds without a
            // prompt.
            if (_scope == null || _scope.AsScope().IsInvalidated)
            {
                return CurrentGameExitResult.NoGameRunning;
            }

            // Example: game A is running for user token U. A request for A and U without
            // forceLaunch returns SameGameRunning, while the same request with forceLaunch, or one
            // for another package or token, goes to the confirmation.
            if (!forceLaunch &&
                _scope.PackageName == appSessionKey.PackageName &&
                _scope.AndroidUserController.Token == appSessionKey.UserToken)
            {
                return CurrentGameExitResult.SameGameRunning;
            }

            // Passes the requested package name and forceLaunch to the handler; a true result is
            // taken to mean the old game was exited.
            var confirmExit = await _confirmAppExitHandler.ConfirmAndExitCurrentGameAsync(
                _scope, appSessionKey.PackageName, forceLaunch);
            if(!confirmExit)
            {
                return CurrentGameExitResult.UserDeclinedToSwitch;
            }

            return CurrentGameExitResult.OldGameExited;
        }

        /// <summary>
        /// None is never produced by CancelOrExitCurrentGameIfNeededAsync, so it would land in the
        /// default branch that throws.
        /// </summary>
        private enum CurrentGameExitResult
        {
            // invalid
            None,
            // old game was running and it was exited.
            OldGameExited,
            // no game running
            NoGameRunning,
            // the same game was already running
            SameGameRunning,
            // user declined to exit game
            UserDeclinedToSwitch
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
