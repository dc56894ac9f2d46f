/*
 * Finds the app library of the foreground instance and lists that library's installed non-system
 * games, newest launch first. GetForegroundAppLibraryId reads the current instances snapshot and
 * follows the foreground instance id to the library id associated with that instance.
 * GetInstalledGamesForForegroundInstance takes the current app library snapshot and uses that id,
 * through GetForegroundLibraryState, to find the matching library. Both methods only read the
 * observables' current state without subscribing, and they return null or an empty list when any
 * step is missing.
 */
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Handles queries of the foreground's AppLibrary.
    /// </summary>
    public sealed class ForegroundAppLibraryQueries : IForegroundAppLibraryQueries
    {
        public ForegroundAppLibraryQueries(IInstancesModule instancesModule, IAppLibraryModule appLibraryModule)
            : this(instancesModule.ObservableState, () => appLibraryModule.ObservableAppLibraryModuleState)
        {}

        internal ForegroundAppLibraryQueries(IAsyncObservable<InstancesModuleState> instancesObservable, Func<IAsyncObservable<AppLibraryModuleState>> appLibraryObservable)
        {
            _observableInstancesModuleState = Require.NotNull(instancesObservable);
            _observableAppLibraryModuleState = Require.NotNull(appLibraryObservable);
        }

        public AppLibraryId GetForegroundAppLibraryId()
        {
            if (!_observableInstancesModuleState.TryGetCurrentState(out InstancesModuleState state))
            {
                return null;
            }

            if (state.ForegroundInstanceId == null)
            {
                return null;
            }

            if (!state.Instances.TryGetValue(state.ForegroundInstanceId, out InstanceState instanceState))
            {
                return null;
            }

            // A null Associations also yields null.
            return instanceState.Associations?.AppLibraryId;
        }

        public List<SingleApp> GetInstalledGamesForForegroundInstance()
        {
            if (!_observableAppLibraryModuleState().TryGetCurrentState(out AppLibraryModuleState state))
            {
                return new List<SingleApp>();
            }

            var foregroundLibraryState = GetForegroundLibraryState(state);
            if (foregroundLibraryState == null)
            {
                return new List<SingleApp>();
            }

            // The `?? true` treats apps without InstalledApp as system apps and drops them, so
            // InstalledApp is never null in the ordering that follows.
            return foregroundLibraryState.AndroidGames.Values.Where(app => !(app.InstalledApp?.IsSystemApp ?? true)).OrderByDescending(app => app.InstalledApp.LastLaunchedTimestampMs).ToList();
        }

        private AndroidGameLibraryState GetForegroundLibraryState(AppLibraryModuleState appLibraryModuleState)
        {
            // This reads the instances snapshot on its own, separately from the app library
            // snapshot passed in.
            var foregroundAppLibraryId = GetForegroundAppLibraryId();
            if (foregroundAppLibraryId == null)
            {
                _log.Warn($"Foreground AppLibraryId is null, cannot get library state.");
                return null;
            }

            if (!appLibraryModuleState.AndroidGameLibraries.TryGetValue(foregroundAppLibraryId, out var entry))
            {
                _log.Warn($"{foregroundAppLibraryId} doesn't exist in the state cache.");
                return null;
            }

            return entry;
        }

        private readonly IAsyncObservable<InstancesModuleState> _observableInstancesModuleState;
        /// <summary>
        /// This is a factory and is invoked again on every query.
        /// </summary>
        private readonly Func<IAsyncObservable<AppLibraryModuleState>> _observableAppLibraryModuleState;
        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
