/*
 * Serializes game launch requests and tracks any number of concurrent app sessions, up to a
 * configured maximum, keyed by AppSessionKey. A launch takes a one-slot semaphore and then runs
 * three steps in order. First it handles an existing session for the same key, then it checks the
 * session limit, prompting the user to exit the running game when only one session is allowed, and
 * finally it creates a scope. Each scope's per-session state is an entry in the shared
 * AppSessionModuleState, split off with a return callback. When the scope returns, that callback
 * drops it from the dictionary and raises AppSessionStopped, so removal happens outside the launch
 * semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;


using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Multiple app session implementation for <see cref="IAppSessionManager"/>.
    ///
    /// Supports launching and tracking multiple concurrent <see cref="IAppSessionScope"/> scope instances.
    /// 
    /// This implementation is designed to replace <see cref="SingleAppSessionManager"/>, enabling launching
    /// multiple game sessions at once.
    /// </summary>
    internal sealed class MultiAppSessionManager : Scope, IAppSessionManager
    {
        private readonly IAppSessionScope.IFactory _factory;
        private readonly IEmulatorSurfacesCreator _emulatorSurfacesCreator;

        private readonly MutableProtoObservable<AppSessionModuleState> _appSessionModuleState;
        /// <summary>
        /// Live sessions by key. Entries are added only in CreateNewSession and removed only in
        /// CleanupScope, which can run concurrently with a launch, hence the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<AppSessionKey, IAppSessionScope> _appSessions = new();
        /// <summary>
        /// Single-slot semaphore held across the awaits of a whole get-or-create sequence, so two
        /// launches can't both pass the limit check and add sessions; a lock statement cannot span
        /// an await.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Validated in the constructor to be at least 1; the value 1 makes CanStartNewSessionAsync
        /// prompt the user instead of failing.
        /// </summary>
        private readonly int _maxSupportedSessions;
        private readonly ConfirmAppExitHandler _confirmAppExitHandler;

        public MultiAppSessionManager(
            IAppSessionScope.IFactory factory,
            IEmulatorModule emulatorModule,
            ISystemEventsListener systemEventsListener,
            IKiwiEmulatorModule kiwiEmulatorModule,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState,
            int maxSupportedSessions,
            Func<IEmulatorSurfacesCreator> surfacesCreatorCreator,
            ConfirmAppExitHandler confirmAppExitHandler,
            EmulatorSurfaceScope.Factory emulatorSurfaceScopeFactory)
        {
            _factory = Require.NotNull(factory);
            _appSessionModuleState = Require.NotNull(appSessionModuleState);
            _confirmAppExitHandler = Require.NotNull(confirmAppExitHandler);
            Require.True(maxSupportedSessions >= 1,
                $"{nameof(maxSupportedSessions)}={maxSupportedSessions} must be >= 1");
            _maxSupportedSessions = maxSupportedSessions;

            // The supplied creator factory wins when it exists and returns non-null. Only
            // otherwise are the emulator, kiwi, system-events and surface-scope arguments needed,
            // and Require.NotNull is applied to them just on this path.
            var emulatorSurfacesCreator =
                surfacesCreatorCreator != null ? surfacesCreatorCreator() : null;
            if (emulatorSurfacesCreator == null)
            {
                emulatorSurfacesCreator = new EmulatorSurfacesCreator(
                    Require.NotNull(emulatorModule), Require.NotNull(kiwiEmulatorModule),
                    Require.NotNull(systemEventsListener), Require.NotNull(emulatorSurfaceScopeFactory));
            }

            // Every session scope created later receives the instance returned by Host, not the
            // raw creator.
            _emulatorSurfacesCreator = Host(emulatorSurfacesCreator);
        }

        public event EventHandler<AppSessionStoppedArgs> AppSessionStopped;

        public ManagerType ManagerType { get { return ManagerType.Multiple; } }

        /// <summary>
        /// Counts tracked entries, which fall only when CleanupScope removes a scope that returned
        /// its state.
        /// </summary>
        public int NumAppSessions => _appSessions.Count;

        async Task<AppSessionScopeCreateResult> IAppSessionManager.GetOrCreateAppSessionScopeAsync(
            LaunchGameRequest request, IAndroidUserController userController, IRecorderLogger recorderLogger,
            bool forceLaunch, Guid appSessionId, ExperimentFlagSnapshot.Types.Features flags)
        {
            var appSessionKey = request.ToAppSessionKey(userController.Token);

            _log.Info($"waiting for session creation lock");
            // Waits with no token or timeout; the release in the finally block keeps a launch that
            // throws from holding the slot.
            await _lock.WaitAsync();
            _log.Info($"launching session for {appSessionKey}, force={forceLaunch}, Id={appSessionId}");
            try
            {
                return await GetOrCreateAppSessionScopeInternalAsync(
                    request, userController, recorderLogger, forceLaunch, appSessionId, appSessionKey, flags);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<AppSessionScopeCreateResult> GetOrCreateAppSessionScopeInternalAsync(
            LaunchGameRequest request, IAndroidUserController userController, IRecorderLogger recorderLogger,
            bool forceLaunch, Guid appSessionId, AppSessionKey appSessionKey, ExperimentFlagSnapshot.Types.Features flags)
        {
            {
                // First check: an existing session for this exact key either ends the call, or
                // under forceLaunch is exited and the call falls through.
                var result = await HandleExitingSessionAsync(forceLaunch, appSessionKey);
                if (result.HasValue) return result.Value;
            }

            {
                // Second check limits the total number of sessions; a null result means a new
                // session may be created.
                var result = await CanStartNewSessionAsync(request, forceLaunch);
                if (result.HasValue) return result.Value;
            }

            return CreateNewSession(request, userController, recorderLogger, appSessionId, appSessionKey, flags);
        }

        /// <summary>
        /// If session already exists for the requested game, take action depending on whether there's forceLaunch.
        /// forceLaunch=true: exit existing session and create new one.
        /// forceLaunch=false: do not exit existing session, returning existing session state.
        /// </summary>
        private async Task<AppSessionScopeCreateResult?> HandleExitingSessionAsync(
            bool forceLaunch, AppSessionKey appSessionKey)
        {
            // Lookup uses the whole key built from the request and the user's token, so only an
            // equal key counts as the same session.
            var foundAppSessionResult = _appSessions.TryGetValue(appSessionKey, out var appSession);
            if (!foundAppSessionResult)
            {
                return null;
            }

            // force launch exits current session before proceeding to launch
            if (forceLaunch)
            {
                _log.Info($"exiting running session for {appSessionKey}");
                // Awaited so the old session is asked to stop before the limit check and creation
                // continue. Returning null afterwards lets the caller proceed instead of reporting
                // the old session.
                await ((IAppSessionController)appSession).ExitAppAsync(appSession.PackageName,
                    AppSessionState.Types.Stopping.Types.StoppingReason.ForceLaunch);
            }
            else
            {
                _log.Warn($"not creating a new session. existing session for {appSessionKey}");
                return new AppSessionScopeCreateResult(appSession, AppSessionScopeState.ExistingSession);
            }

            return null;
        }

        /// <summary>
        /// Cancels launch request if max sessions already exist. If only a single session is supported, prompt
        /// the user if they want to exit current session. Returns null if new session is allowed.
        /// </summary>
        private async Task<AppSessionScopeCreateResult?> CanStartNewSessionAsync(
            LaunchGameRequest request, bool forceLaunch)
        {
            // Example: with a limit of 3 and 2 sessions running, 2 < 3, so the launch is allowed;
            // with 3 running it falls through.
            if (_appSessions.Count < _maxSupportedSessions) return null;

            // Limits above 1 fail outright with no scope and no prompt; for example, a fourth
            // launch at a limit of 3.
            if (_maxSupportedSessions > 1)
            {
                _log.Error($"not creating a new session. maxed out at {_maxSupportedSessions}");
                return new AppSessionScopeCreateResult(null, AppSessionScopeState.FailedTooManySession);
            }

            // prompt user to exit running game if single session only
            var existingPair = _appSessions.FirstOrDefault();
            // With a limit of 1 the first pair is the running game. If the map emptied after the
            // count check, FirstOrDefault yields the default pair with a null Value, and the
            // launch is allowed without a prompt.
            var existingAppScope = existingPair.Value;
            if (existingAppScope != null)
            {
                // Passes the request title and forceLaunch to the handler. A false result keeps
                // the running game and returns it to the caller.
                var confirmExit = await _confirmAppExitHandler.ConfirmAndExitCurrentGameAsync(
                    existingAppScope, request.Title, forceLaunch);
                if (!confirmExit)
                {
                    return new AppSessionScopeCreateResult(
                        existingAppScope, AppSessionScopeState.UserDeclinedToSwitch);
                }
            }

            return null;
        }

        private AppSessionScopeCreateResult CreateNewSession(
            LaunchGameRequest request, IAndroidUserController userController, IRecorderLogger recorderLogger,
            Guid appSessionId, AppSessionKey appSessionKey, ExperimentFlagSnapshot.Types.Features flags)
        {
            _log.Info($"creating a new session for {appSessionKey}");

            // The Guid string keys this session's entry in AppSessionStates, both when adding it
            // and when selecting it in the split below.
            var id = appSessionId.ToString();

            // The state entry must exist before the factory call, because the split selects
            // AppSessionStates[id] for the new scope.
            AddNewAppSessionState(id);

            // create and track new scope
            var scope = _factory.Create(_emulatorSurfacesCreator, request, userController, recorderLogger,
                _appSessionModuleState.SplitControl(
                    s => s.AppSessionStates[id],
                    onReturn: (_, finalState) => CleanupScope(
                        appSessionKey, (AppSessionStateReturnContext)finalState)),
                    appSessionId, flags);
            // Indexer assignment adds the key or overwrites an entry under the same key. The
            // split's return callback later casts the final state to AppSessionStateReturnContext
            // and calls CleanupScope with the key captured here.
            _appSessions[appSessionKey] = scope;

            return new AppSessionScopeCreateResult(scope, AppSessionScopeState.NewSession);
        }

        /// <summary>
        /// Forwards straight to the scope's exit, with no check that the scope is tracked by this
        /// manager.
        /// </summary>
        Task IAppSessionManager.ExitSessionForScopeAsync(
            IAppSessionScope scope, AppSessionState.Types.Stopping.Types.StoppingReason reason)
        {
            return ((IAppSessionController)scope).ExitAppAsync(scope.PackageName, reason);
        }

        private void AddNewAppSessionState(string appSessionId)
        {
            using (_appSessionModuleState.Mutate(out var appSessionModuleState))
            {
                appSessionModuleState.AppSessionStates.Add(appSessionId, new AppSessionState());
            }
        }

        /// <summary>
        /// Runs when a scope returns its state. A missing key only logs an error and raises no
        /// event. Otherwise NumActiveSessions is read after removal, so the last session stopping
        /// reports 0.
        /// </summary>
        private void CleanupScope(AppSessionKey appSessionKey, AppSessionStateReturnContext returnContext)
        {
            if (!_appSessions.TryRemove(appSessionKey, out _))
            {
                _log.Error($"scope not found for {appSessionKey}");
                return;
            }

            _log.Info($"removed scope tracking for {appSessionKey}");
            AppSessionStopped?.Invoke(this, new AppSessionStoppedArgs
            {
                LastKnownPcsAppState = returnContext.LastKnownPcsAppState,
                Result = returnContext.Result,
                SessionDurationSeconds = returnContext.SessionDurationSeconds,
                NumActiveSessions = this.NumAppSessions
            });
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
