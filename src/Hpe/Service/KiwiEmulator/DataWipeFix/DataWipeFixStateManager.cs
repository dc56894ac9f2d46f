using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Keeps the data wipe fix state in the data store. On every app library change it snapshots the libraries of
    /// the foreground and the system user (installed games, and packages being installed or uninstalled), unless
    /// snapshot updates are paused by a recovery flow or a restart was requested recently. Just before a wipe the
    /// installed games of every snapshot are added to the games before the data wipe, which are offered for reinstall
    /// when their library is next in the foreground.
    /// </summary>
    public class DataWipeFixStateManager : ScopeHosted, IDataWipeFixStateManagerTestInterface
    {
        /// <summary>How long a restart request counts as recent.</summary>
        internal static readonly TimeSpan RestartGracePeriod = TimeSpan.FromSeconds(30);

        private readonly Func<IAsyncObservable<AppLibraryModuleState>> _appLibraryState;
        private readonly IForegroundAppLibraryQueries _foregroundAppLibraryQueries;
        private readonly Func<ISet<string>> _packagesWithDesktopShortcuts;
        private readonly IClock _clock;
        private readonly MutableProtoObservable<DataWipeFixModuleState> _state;
        private DateTimeOffset _systemBootTime;
        private volatile bool _snapshotUpdatesPaused;

        public DataWipeFixStateManager(
            IAppLibraryModule appLibraryModule,
            IForegroundAppLibraryQueries foregroundAppLibraryQueries,
            IAppShortcutsModule appShortcutsModule,
            IDataStore dataStore,
            IStatePersister statePersister,
            IClock clock)
            : this(() => appLibraryModule.ObservableAppLibraryModuleState, foregroundAppLibraryQueries,
                appShortcutsModule.GetPackagesWithCreatedDesktopShortcuts, dataStore, statePersister, clock)
        {
            WhenActive(appLibraryModule.Controller).AsyncCall(ObserveAppLibraryAsync);
        }

        internal DataWipeFixStateManager(
            Func<IAsyncObservable<AppLibraryModuleState>> appLibraryState,
            IForegroundAppLibraryQueries foregroundAppLibraryQueries,
            Func<ISet<string>> packagesWithDesktopShortcuts,
            IDataStore dataStore,
            IStatePersister statePersister,
            IClock clock)
        {
            _appLibraryState = Require.NotNull(appLibraryState);
            _foregroundAppLibraryQueries = Require.NotNull(foregroundAppLibraryQueries);
            _packagesWithDesktopShortcuts = Require.NotNull(packagesWithDesktopShortcuts);
            _clock = Require.NotNull(clock);
            _systemBootTime = _clock.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            _state = new MutableProtoObservable<DataWipeFixModuleState>(dataStore.Load<DataWipeFixModuleState>());
            Require.NotNull(statePersister).Run(_state, dataStore.SaveAsync, HostInvalidationToken);
        }

        /// <inheritdoc />
        public IStateObservable<DataWipeFixModuleState> ObservableDataWipeState => _state;

        /// <inheritdoc />
        public UserAppLibrarySnapshot GetAppLibrarySnapshot(AppLibraryId appLibraryId)
        {
            _state.GetCurrentState().AppLibrarySnapshots.TryGetValue(appLibraryId.AsExplicitString(), out var stored);
            stored ??= new StoredAppLibrarySnapshot();
            return new UserAppLibrarySnapshot
            {
                InstalledGames = stored.InstalledGames.ToDictionary(
                    game => game.Key,
                    game => new AppSnapshot<ReinstallState>
                    {
                        Install = game.Value.Install,
                        ReinstallState = (ReinstallState)game.Value.ReinstallState,
                    }),
                CommitTimeUtc = DateTimeOffset.FromUnixTimeMilliseconds(stored.CommitTimeMs).UtcDateTime,
                InstallingPackages = stored.InstallingPackages.ToHashSet(),
                UninstallingPackages = stored.UninstallingPackages.ToHashSet(),
            };
        }

        /// <inheritdoc />
        public bool HasInstalledGamesInAnyLibrary() =>
            _state.GetCurrentState().AppLibrarySnapshots.Values.Any(snapshot =>
                snapshot.InstalledGames.Values.Any(game => game.ReinstallState != (int)ReinstallState.Pending));

        /// <inheritdoc />
        public void CaptureAndUpdateDataWipeFixState()
        {
            if (_appLibraryState()?.TryGetCurrentState(out AppLibraryModuleState libraryState) == true)
            {
                UpdateSnapshots(libraryState);
            }

            ISet<string> shortcutPackages = _packagesWithDesktopShortcuts();
            _state.Mutate(state =>
            {
                foreach (var (appLibraryId, snapshot) in state.AppLibrarySnapshots)
                {
                    if (snapshot.InstalledGames.Count == 0)
                    {
                        continue;
                    }

                    if (!state.GamesBeforeDataWipe.TryGetValue(appLibraryId, out var gamesBeforeDataWipe))
                    {
                        gamesBeforeDataWipe = new UserInstalledGamesBeforeDataWipe();
                        state.GamesBeforeDataWipe[appLibraryId] = gamesBeforeDataWipe;
                    }

                    // Games kept from an earlier wipe that were not reinstalled yet stay offered.
                    foreach (var (packageName, game) in snapshot.InstalledGames)
                    {
                        if (gamesBeforeDataWipe.AndroidGames.All(stored => stored.PackageName != packageName))
                        {
                            gamesBeforeDataWipe.AndroidGames.Add(new StoredAndroidGame
                            {
                                PackageName = packageName,
                                Title = game.Install.GetTitle(),
                                IconUrl = game.Install.GameMetadata?.AppIcon?.Url ?? "",
                                IsAppShortcutCreated = shortcutPackages.Contains(packageName),
                            });
                        }
                    }
                }

                return true;
            });
        }

        /// <inheritdoc />
        public List<InstallGameRequest> GetInstallGameRequestsAndUpdateState(
            HashSet<string> gamesToInstall, AppLibraryId foregroundAppLibraryId)
        {
            string appLibraryId = foregroundAppLibraryId.AsExplicitString();
            _state.Mutate(state =>
            {
                // The library's games before the wipe are handled now, so they are not offered again; its snapshot
                // holds the games being reinstalled until the library reports them.
                state.GamesBeforeDataWipe.TryGetValue(appLibraryId, out var gamesBeforeDataWipe);
                state.GamesBeforeDataWipe.Remove(appLibraryId);
                state.AppLibrarySnapshots.TryGetValue(appLibraryId, out var oldSnapshot);
                var snapshot = new StoredAppLibrarySnapshot { CommitTimeMs = _clock.UtcNow.ToUnixTimeMilliseconds() };
                foreach (string packageName in gamesToInstall)
                {
                    StoredAndroidGame? stored = gamesBeforeDataWipe?.AndroidGames.FirstOrDefault(game => game.PackageName == packageName);
                    snapshot.InstalledGames[packageName] = new StoredAppSnapshot
                    {
                        Install = oldSnapshot?.InstalledGames.GetValueOrDefault(packageName)?.Install ?? new SingleApp
                        {
                            PackageName = packageName,
                            GameMetadata = new GameMetadata
                            {
                                Title = stored?.Title ?? "",
                                AppIcon = new ImageData { Url = stored?.IconUrl ?? "" },
                            },
                        },
                        ReinstallState = (int)ReinstallState.Pending,
                    };
                }

                state.AppLibrarySnapshots[appLibraryId] = snapshot;
                return true;
            });

            return gamesToInstall
                .Select(packageName => new InstallGameRequest { PackageName = packageName, AndroidAppLibraryId = appLibraryId })
                .ToList();
        }

        /// <inheritdoc />
        public void RemoveAppLibraryId(AppLibraryId appLibraryId)
        {
            string id = appLibraryId.AsExplicitString();
            _state.Mutate(state => state.GamesBeforeDataWipe.Remove(id) | state.AppLibrarySnapshots.Remove(id));
        }

        /// <summary>
        /// A restart is recent when it was requested less than <see cref="RestartGracePeriod"/> ago and since the
        /// system booted, so a request stored before a reboot never counts.
        /// </summary>
        public bool WasRestartRequestedRecently()
        {
            long lastRestartTimeMs = _state.GetCurrentState().LastRestartTimeMs;
            if (lastRestartTimeMs == 0)
            {
                return false;
            }

            var lastRestartTime = DateTimeOffset.FromUnixTimeMilliseconds(lastRestartTimeMs);
            return lastRestartTime >= _systemBootTime && _clock.UtcNow - lastRestartTime < RestartGracePeriod;
        }

        /// <inheritdoc />
        public void SaveLastRestartTime()
        {
            long nowMs = _clock.UtcNow.ToUnixTimeMilliseconds();
            _state.Mutate(state =>
            {
                state.LastRestartTimeMs = nowMs;
                return true;
            });
        }

        /// <inheritdoc />
        public void SetSnapshotUpdatesPaused(bool isPaused) => _snapshotUpdatesPaused = isPaused;

        async Task IDataWipeFixStateManagerTestInterface.ProcessAllStateChangesAsync() =>
            await _state.ForTests.WaitUntilIdleAsync();

        void IDataWipeFixStateManagerTestInterface.SetSystemBootTime(DateTimeOffset bootTimeUtc) =>
            _systemBootTime = bootTimeUtc;

        private async Task ObserveAppLibraryAsync(CancellationToken cancellationToken)
        {
            await foreach (AppLibraryModuleState libraryState in _appLibraryState().AllChangesAsync(cancellationToken))
            {
                UpdateSnapshots(libraryState);
            }
        }

        /// <summary>
        /// Snapshots the foreground and the system user's libraries from <paramref name="libraryState"/>; nothing
        /// while paused or within the restart grace period, when the library may already show the broken data.
        /// </summary>
        private void UpdateSnapshots(AppLibraryModuleState libraryState)
        {
            if (_snapshotUpdatesPaused || WasRestartRequestedRecently())
            {
                return;
            }

            var appLibraryIds = new[] { _foregroundAppLibraryQueries.GetForegroundAppLibraryId(), AppLibraryModuleState.SysUserLibraryId }
                .Where(id => id is not null)
                .Select(id => id.AsExplicitString())
                .Distinct();
            long nowMs = _clock.UtcNow.ToUnixTimeMilliseconds();
            _state.Mutate(state =>
            {
                bool changed = false;
                foreach (string appLibraryId in appLibraryIds)
                {
                    if (!libraryState.AndroidGameLibraries.TryGetValue(appLibraryId, out var library))
                    {
                        continue;
                    }

                    var snapshot = new StoredAppLibrarySnapshot();
                    foreach (var (packageName, app) in library.AndroidGames)
                    {
                        if (app.IsUserInstalled())
                        {
                            snapshot.InstalledGames[packageName] = new StoredAppSnapshot
                            {
                                Install = app.Clone(),
                                ReinstallState = (int)ReinstallState.Succeeded,
                            };
                        }
                        else if (app.StateCase == SingleApp.StateOneofCase.Installing
                                 || app.UserInitiatedInstall?.IsInstallRequestedOrInstalling() == true)
                        {
                            snapshot.InstallingPackages.Add(packageName);
                        }
                        else if (app.UserInitiatedUninstall?.IsUninstallingOrRequested() == true)
                        {
                            snapshot.UninstallingPackages.Add(packageName);
                        }
                    }

                    // An unchanged library keeps its snapshot and commit time, so it is not saved again.
                    if (state.AppLibrarySnapshots.TryGetValue(appLibraryId, out var oldSnapshot))
                    {
                        snapshot.CommitTimeMs = oldSnapshot.CommitTimeMs;
                        if (snapshot.Equals(oldSnapshot))
                        {
                            continue;
                        }
                    }

                    snapshot.CommitTimeMs = nowMs;
                    state.AppLibrarySnapshots[appLibraryId] = snapshot;
                    changed = true;
                }

                return changed;
            });
        }
    }
}
