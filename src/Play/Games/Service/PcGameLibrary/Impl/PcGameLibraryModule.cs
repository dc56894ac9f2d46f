using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    /// <summary>
    /// The PC game libraries, kept by ID in the stored <see cref="PcGameLibraryModuleState"/>. Each library
    /// is a scope bound to the account scope it was created or recreated with. The controller is provided
    /// once the stored state is loaded; the libraries no instance recreated are dropped at clean-up.
    /// </summary>
    public sealed class PcGameLibraryModule : Module<Runnable>, IPcGameLibraryModule, IPcGameLibraryModuleController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IStatePersister _statePersister;
        private readonly MutableProtoObservable<PcGameLibraryModuleState> _state;
        private readonly Dictionary<string, PcGameLibraryScope> _libraries = new();
        private readonly Lazy<Task> _loaded;
        private readonly PmiGameInstaller _installer;

        public PcGameLibraryModule(IStatePersister statePersister, PcGameLibraryModuleStateHolder stateHolder,
            PmiGameInstaller installer)
        {
            _statePersister = Require.NotNull(statePersister);
            _installer = Require.NotNull(installer);
            _state = Require.NotNull(stateHolder).State;
            _loaded = new Lazy<Task>(
                () => _statePersister.LoadValueInto(_state, stored => stored, ModuleShutdownToken),
                LazyThreadSafetyMode.ExecutionAndPublication);
            Controller = WhenActive().After(_ => _loaded.Value).JustProvide<IPcGameLibraryModuleController>(this);
        }

        /// <inheritdoc />
        public Scoped<IPcGameLibraryModuleController> Controller { get; }

        /// <inheritdoc />
        public Scoped<IPcGameLibraryController> GetPcGameLibrary(PcGameLibraryId pcGameLibraryId)
        {
            lock (_libraries)
            {
                return _libraries.TryGetValue(pcGameLibraryId, out var library)
                    ? library.AsScopedController
                    : Scoped<IPcGameLibraryController>.Invalidated;
            }
        }

        /// <inheritdoc />
        public (PcGameLibraryId, Scoped<IPcGameLibraryController>) CreateNewPcGameLibrary(
            Scoped<IAccountController> accountScope)
        {
            if (accountScope.IsInvalidated)
            {
                _log.Warn($"Not creating a PC game library for an invalidated account.");
                return (null!, Scoped<IPcGameLibraryController>.Invalidated);
            }

            var id = new PcGameLibraryId(Guid.NewGuid().ToString());
            _log.Info($"Creating PC game library {id.Id}");
            _state.Mutate(state =>
            {
                state.PcGameLibraries[id] = new Api.PcGameLibraryState { LibraryId = id };
                return true;
            });
            return (id, CreateLibraryScope(id, accountScope));
        }

        /// <inheritdoc />
        public void RecreatePcGameLibraryScope(PcGameLibraryId pcGameLibraryId, Scoped<IAccountController> accountScope)
        {
            if (!_state.GetCurrentState().PcGameLibraries.ContainsKey(pcGameLibraryId))
            {
                _log.Warn($"No stored PC game library {pcGameLibraryId.Id} to recreate.");
                return;
            }

            lock (_libraries)
            {
                if (_libraries.ContainsKey(pcGameLibraryId))
                {
                    _log.Warn($"PC game library {pcGameLibraryId.Id} was already recreated.");
                    return;
                }
            }

            _log.Info($"Recreating PC game library {pcGameLibraryId.Id}");
            CreateLibraryScope(pcGameLibraryId, accountScope);
        }

        /// <inheritdoc />
        public void CleanUpUnlinkedPcGameLibraries()
        {
            HashSet<string> linked;
            lock (_libraries)
            {
                linked = _libraries.Keys.ToHashSet();
            }

            _state.Mutate(state =>
            {
                var unlinked = state.PcGameLibraries.Keys.Where(id => !linked.Contains(id)).ToList();
                foreach (var id in unlinked)
                {
                    _log.Info($"Removing unlinked PC game library {id}");
                    state.PcGameLibraries.Remove(id);
                }

                return unlinked.Count > 0;
            });
        }

        /// <inheritdoc />
        public async Task<bool> UninstallGameAsync(string packageName)
        {
            foreach (var (id, library) in _state.GetCurrentState().PcGameLibraries)
            {
                if (!library.PcGames.ContainsKey(packageName))
                {
                    continue;
                }

                var game = GetPcGameLibrary(id) is { IsValid: true } libraryScope
                    ? await WhenActive(libraryScope).BlockingReturn(c => c.GetPcGameControllerScope(packageName))
                    : Scoped<IPcGameController>.Invalidated;
                if (game.IsValid)
                {
                    try
                    {
                        return await WhenActive(game).AsyncReturn((c, _) => c.UninstallGameAsync());
                    }
                    catch (ScopeInvalidatedException e) when (e.FindInvalidationReason() is PcGameUninstalledReason)
                    {
                        // The game's scope ends as the game is uninstalled.
                        return true;
                    }
                }
            }

            _log.Info($"{packageName} is not held by any PC game library; nothing to uninstall.");
            return false;
        }

        private Scoped<IPcGameLibraryController> CreateLibraryScope(
            PcGameLibraryId id, Scoped<IAccountController> accountScope)
        {
            var library = new PcGameLibraryScope(id, accountScope, _state, _installer);
            Adopt(library);
            lock (_libraries)
            {
                _libraries[id] = library;
            }

            return library.AsScopedController;
        }
    }
}
