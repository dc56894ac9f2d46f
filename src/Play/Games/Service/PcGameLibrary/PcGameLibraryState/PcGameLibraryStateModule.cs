using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState
{
    /// <summary>
    /// The state of the PC games. The legacy library is read from the app library's state once the
    /// app library gives it; the PC game module's libraries are the state the PC game library module keeps.
    /// </summary>
    public sealed class PcGameLibraryStateModule : IPcGameLibraryStateModule
    {
        private readonly object _lock = new();
        private readonly MutableProtoObservable<PcGameLibraryModuleState> _pcGameLibraryModuleState;
        private TaskCompletionSource<IAsyncObservable<Api.PcGameLibraryState>> _legacyLibrary =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PcGameLibraryStateModule(PcGameLibraryModuleStateHolder pcGameLibraryModuleState)
        {
            _pcGameLibraryModuleState = pcGameLibraryModuleState.State;
        }

        /// <inheritdoc />
        public IAsyncObservable<PcGameLibraryModuleState> GetPcGameLibraryModuleState() => _pcGameLibraryModuleState;

        /// <inheritdoc />
        public Task<IAsyncObservable<Api.PcGameLibraryState>> GetLegacyPcGameLibraryAsync()
        {
            lock (_lock)
            {
                return _legacyLibrary.Task;
            }
        }

        /// <inheritdoc />
        public void SetAppLibraryObservable(MutableProtoObservable<AppLibraryModuleState> appLibraryModuleState)
        {
            var legacyLibrary = StandardOperators.Map(appLibraryModuleState, ToLegacyLibrary);
            lock (_lock)
            {
                // A later app library state (the module started again) replaces the earlier one
                // for the callers that ask from then on.
                if (!_legacyLibrary.TrySetResult(legacyLibrary))
                {
                    _legacyLibrary = new TaskCompletionSource<IAsyncObservable<Api.PcGameLibraryState>>();
                    _legacyLibrary.SetResult(legacyLibrary);
                }
            }
        }

        /// <summary>
        /// The legacy library of <paramref name="state"/>: updated once the PC games loaded from the
        /// server (healthy), loaded from the kept state while setting up or after a failed load.
        /// An installed game has passed the library checks and can be launched.
        /// </summary>
        internal static Api.PcGameLibraryState ToLegacyLibrary(AppLibraryModuleState state)
        {
            var library = new Api.PcGameLibraryState
            {
                LibraryStatus = state.PcGameLibraryStatus switch
                {
                    PcGameLibraryStatus.Healthy => Api.PcGameLibraryState.Types.LibraryStatus.Updated,
                    PcGameLibraryStatus.SettingUp or PcGameLibraryStatus.Unhealthy =>
                        Api.PcGameLibraryState.Types.LibraryStatus.Loaded,
                    _ => Api.PcGameLibraryState.Types.LibraryStatus.Unspecified,
                },
            };
            library.PcGames.Add(state.PcGames.ToDictionary(entry => entry.Key, entry => ToPcGameState(entry.Key, entry.Value)));
            return library;
        }

        private static PcGameState ToPcGameState(string packageName, PcApp app)
        {
            var game = new PcGameState { PackageName = packageName };
            if (app.InstalledGame is { } installed)
            {
                game.IsInstallComplete = true;
                game.LibraryChecksComplete = new PcGameState.Types.LibraryChecksComplete();
                game.Installed = new PcGameState.Types.Installed { LauncherPath = installed.PlayExeLocation };
                game.GameMetadata = new Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata
                {
                    Title = installed.Title,
                    PackageName = packageName,
                };
            }
            else if (app.UserInitiatedInstall?.PcInstallSession is { } session)
            {
                // Being installed: its download's progress, and how it ended once it did.
                game.InstallSession = new PcGameState.Types.InstallSession
                {
                    DownloadProgressPercentage = session.Downloading?.ProgressPercentage ?? 0,
                    Finished = session.Finished is { } finished
                        ? new() { Result = (PcGameState.Types.InstallSession.Types.Finished.Types.Result)finished.Result }
                        : null,
                };
            }

            return game;
        }
    }
}
