using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    /// <summary>
    /// One game of a PC game library, from its install on: its entry in the library's state says whether it is being
    /// installed, installed or being uninstalled. A game that could not be installed stays in the library as failed
    /// (a cancelled install leaves it) and its scope ends; an uninstalled one ends with
    /// <see cref="PcGameUninstalledReason"/>. One install, update or uninstall runs at a time, and the game does not
    /// launch meanwhile.
    /// </summary>
    public sealed class PcGameScope : Scope, IPcGameController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly PcGameLibraryScope _library;
        private readonly PmiGameInstaller _installer;
        private readonly string _packageName;
        private readonly object _sync = new();
        private CancellationTokenSource? _installCancellation;

        public PcGameScope(PcGameLibraryScope library, string packageName, PmiGameInstaller installer)
            : base($"PcGame[{packageName}]")
        {
            _library = library;
            _packageName = packageName;
            _installer = installer;
            AsScopedController = WhenActive().JustProvide<IPcGameController>(this, Name);
        }

        /// <summary>The game's controller, valid while the game is in its library.</summary>
        public Scoped<IPcGameController> AsScopedController { get; }

        /// <inheritdoc />
        public Task<LaunchGameResult> LaunchGameAsync(LaunchGameRequest request, Action<nint>? requestForegroundControl = null)
        {
            if (IsBusy)
            {
                _log.Info($"{_packageName} is busy and is not launched.");
                return Task.FromResult(LaunchGameResult.Busy);
            }

            var game = _library.GetGame(_packageName);
            return game?.Installed == null
                ? Task.FromResult(LaunchGameResult.LaunchGameSuccessAppNotInstalled)
                : _installer.LaunchAsync(this, game, request, _library.AccountScope);
        }

        /// <inheritdoc />
        public async Task<bool> UpdateGameAsync()
        {
            var metadata = _library.GetGame(_packageName)?.DynastyMetadata;
            return metadata != null && await RunAsync(() => InstallCoreAsync(
                new InstallGameRequest { PackageName = _packageName, DynastyMetadata = metadata }));
        }

        /// <inheritdoc />
        public Task<bool> UninstallGameAsync() => RunAsync(UninstallCoreAsync);

        /// <summary>Installs the game; it stays in the library as failed when it can't be installed.</summary>
        internal Task<bool> InstallAsync(InstallGameRequest request) => RunAsync(() => InstallCoreAsync(request));

        /// <summary>Cancels the running install, if there is one; the game then leaves the library.</summary>
        internal void CancelInstall()
        {
            lock (_sync)
            {
                _installCancellation?.Cancel();
            }
        }

        /// <summary>
        /// Whether the game's entry says an install, update or uninstall is under way (it ends there, with the state the
        /// client is sent, a moment before its task does).
        /// </summary>
        private bool IsBusy => _library.GetGame(_packageName) is { } game
            && (game.UninstallSession != null || game.InstallSession is { Finished: null });

        /// <summary>Runs <paramref name="operation"/> unless another one is under way.</summary>
        private Task<bool> RunAsync(Func<Task<bool>> operation)
        {
            lock (_sync)
            {
                if (IsBusy)
                {
                    _log.Info($"{_packageName} is busy; the request is dropped.");
                    return Task.FromResult(false);
                }

                return operation();
            }
        }

        private async Task<bool> InstallCoreAsync(InstallGameRequest request)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(InvalidationToken);
            _installCancellation = cancellation;
            var wasInstalled = _library.GetGame(_packageName)?.Installed != null;
            _library.MutateGame(_packageName, game =>
            {
                game.PackageName = _packageName;
                game.DynastyMetadata = request.DynastyMetadata;
                game.InstallSession = new PcGameState.Types.InstallSession();
            });

            string? launcherPath;
            var cancelled = false;
            try
            {
                // Off the caller's thread: the install runs in the background of the request that started it.
                await Task.Yield();
                launcherPath = await _installer.InstallAsync(this, request, _library.AccountScope,
                    progress => _library.MutateGame(_packageName, game =>
                    {
                        if (game.InstallSession != null && progress > game.InstallSession.DownloadProgressPercentage)
                        {
                            game.InstallSession.DownloadProgressPercentage = progress;
                        }
                    }), cancellation.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or ScopeInvalidatedException)
            {
                _log.Info($"The install of {_packageName} ended before it finished: {e.Message}");
                launcherPath = null;
                cancelled = true;
            }

            if (launcherPath == null)
            {
                if (wasInstalled)
                {
                    // A failed update leaves the installed game as it was.
                    _library.MutateGame(_packageName, game => game.InstallSession = null);
                    return false;
                }

                if (cancelled)
                {
                    _library.RemoveGame(_packageName);
                }
                else
                {
                    // The failed install stays in the library, as failed, so the client is told.
                    _library.MutateGame(_packageName, game => game.InstallSession = new PcGameState.Types.InstallSession
                    {
                        Finished = new() { Result = PcGameState.Types.InstallSession.Types.Finished.Types.Result.Failure },
                    });
                }

                Invalidate();
                return false;
            }

            _library.MutateGame(_packageName, game =>
            {
                game.InstallSession = new PcGameState.Types.InstallSession
                {
                    Finished = new()
                    {
                        PackageProperties = new() { LauncherPath = launcherPath },
                        Result = PcGameState.Types.InstallSession.Types.Finished.Types.Result.Success,
                    },
                };
                game.Installed = new PcGameState.Types.Installed { LauncherPath = launcherPath };
                game.IsInstallComplete = true;
                game.LibraryChecksComplete = new PcGameState.Types.LibraryChecksComplete();
            });
            _log.Info($"{_packageName} is installed.");
            return true;
        }

        private async Task<bool> UninstallCoreAsync()
        {
            var metadata = _library.GetGame(_packageName)?.DynastyMetadata;
            if (metadata?.UninstallationDetails == null)
            {
                _log.Warn($"{_packageName} has no uninstall details.");
                return false;
            }

            _library.MutateGame(_packageName, game => game.UninstallSession = new PcGameState.Types.UninstallSession());
            if (!await _installer.UninstallAsync(_packageName, metadata))
            {
                _library.MutateGame(_packageName, game => game.UninstallSession = null);
                return false;
            }

            _library.RemoveGame(_packageName);
            Invalidate<PcGameUninstalledReason>();
            return true;
        }
    }
}
