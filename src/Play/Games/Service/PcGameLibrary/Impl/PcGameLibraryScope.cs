using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    /// <summary>
    /// One PC game library, active while the account scope it is bound to is active. It holds a controller per game
    /// it installs, and its games in its entry of the module state: once active again (after a restart), the installed
    /// ones get their controllers back and installs that did not finish are dropped.
    /// </summary>
    public sealed class PcGameLibraryScope : Scope, IPcGameLibraryController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly Scoped<IAccountController> _accountScope;
        private readonly MutableProtoObservable<PcGameLibraryModuleState> _moduleState;
        private readonly PmiGameInstaller _installer;
        private readonly Dictionary<string, PcGameScope> _games = new();

        public PcGameLibraryScope(PcGameLibraryId id, Scoped<IAccountController> accountScope,
            MutableProtoObservable<PcGameLibraryModuleState> moduleState, PmiGameInstaller installer)
            : base($"PcGameLibrary[{id.Id}]")
        {
            Id = id;
            _accountScope = accountScope;
            _moduleState = moduleState;
            _installer = installer;
            // The library's entry in the module state; an empty library of this id once the entry is dropped.
            PcGameLibraryState = moduleState.Map(state =>
                state.PcGameLibraries.TryGetValue(id, out var library) ? library : new Api.PcGameLibraryState { LibraryId = id });
            AsScopedController = WhenActive().JustProvide<IPcGameLibraryController>(this, Name);
        }

        /// <summary>The ID of the library.</summary>
        public PcGameLibraryId Id { get; }

        /// <summary>The library's controller, valid while the library is active.</summary>
        public Scoped<IPcGameLibraryController> AsScopedController { get; }

        /// <summary>The account the library's games are installed and launched for.</summary>
        internal Scoped<IAccountController> AccountScope => _accountScope;

        /// <inheritdoc />
        public Scoped<IPcGameController> GetPcGameControllerScope(string packageName)
        {
            lock (_games)
            {
                if (_games.TryGetValue(packageName, out var game) && game.IsValid)
                {
                    return game.AsScopedController;
                }
            }

            _log.Info($"{packageName} is not held by {Name}.");
            return Scoped<IPcGameController>.Invalidated;
        }

        /// <inheritdoc />
        public IStateObservable<Api.PcGameLibraryState> PcGameLibraryState { get; }

        /// <inheritdoc />
        public Scoped<IPcGameController> InstallGame(Hpe.Service.V1.InstallGameRequest request)
        {
            PcGameScope game;
            lock (_games)
            {
                if (_games.TryGetValue(request.PackageName, out var held) && held.IsValid)
                {
                    _log.Info($"{request.PackageName} is already held by {Name}.");
                    return held.AsScopedController;
                }

                game = AddGameScope(request.PackageName);
            }

            _log.Info($"Installing {request.PackageName} into {Name}");
            _ = game.InstallAsync(request);
            return game.AsScopedController;
        }

        /// <inheritdoc />
        public Task CancelInstallAsync(Hpe.Service.V1.CancelInstallRequest request)
        {
            lock (_games)
            {
                if (_games.TryGetValue(request.PackageName, out var game))
                {
                    game.CancelInstall();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>The library's entry of the game, or null.</summary>
        internal PcGameState? GetGame(string packageName) =>
            _moduleState.GetCurrentState().PcGameLibraries.TryGetValue(Id, out var library)
            && library.PcGames.TryGetValue(packageName, out var game) ? game : null;

        /// <summary>Changes the library's entry of the game, adding it if there is none.</summary>
        internal void MutateGame(string packageName, Action<PcGameState> mutate) =>
            _moduleState.Mutate(state =>
            {
                if (!state.PcGameLibraries.TryGetValue(Id, out var library))
                {
                    return false;
                }

                if (!library.PcGames.TryGetValue(packageName, out var game))
                {
                    library.PcGames[packageName] = game = new PcGameState { PackageName = packageName };
                }

                mutate(game);
                return true;
            });

        /// <summary>Removes the library's entry of the game.</summary>
        internal void RemoveGame(string packageName) =>
            _moduleState.Mutate(state =>
                state.PcGameLibraries.TryGetValue(Id, out var library) && library.PcGames.Remove(packageName));

        protected override Task OnActivatingAsync() => AddGuardiansAsync(_accountScope);

        protected override void OnActive()
        {
            var games = GetGamesState();
            foreach (var unfinished in games.Where(game => !game.Value.IsInstallComplete).Select(game => game.Key))
            {
                _log.Info($"Dropping the install of {unfinished} that did not finish.");
                RemoveGame(unfinished);
            }

            lock (_games)
            {
                foreach (var installed in games.Where(game => game.Value.IsInstallComplete && !_games.ContainsKey(game.Key)))
                {
                    AddGameScope(installed.Key);
                }
            }
        }

        private IReadOnlyDictionary<string, PcGameState> GetGamesState() =>
            _moduleState.GetCurrentState().PcGameLibraries.TryGetValue(Id, out var library)
                ? library.PcGames.ToDictionary(game => game.Key, game => game.Value)
                : new Dictionary<string, PcGameState>();

        private PcGameScope AddGameScope(string packageName)
        {
            var game = new PcGameScope(this, packageName, _installer);
            _games[packageName] = game;
            Adopt(game);
            return game;
        }
    }
}
