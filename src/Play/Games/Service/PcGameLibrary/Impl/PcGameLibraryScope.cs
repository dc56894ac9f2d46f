using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    /// <summary>
    /// One PC game library, active while the account scope it is bound to is active. Nothing installs PC
    /// games into these libraries, so a library holds no game controllers.
    /// </summary>
    public sealed class PcGameLibraryScope : Scope, IPcGameLibraryController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly Scoped<IAccountController> _accountScope;

        public PcGameLibraryScope(PcGameLibraryId id, Scoped<IAccountController> accountScope,
            IAsyncObservable<PcGameLibraryModuleState> moduleState)
            : base($"PcGameLibrary[{id.Id}]")
        {
            Id = id;
            _accountScope = accountScope;
            // The library's entry in the module state; an empty library of this id once the entry is dropped.
            PcGameLibraryState = moduleState.Map(state =>
                state.PcGameLibraries.TryGetValue(id, out var library) ? library : new Api.PcGameLibraryState { LibraryId = id });
            AsScopedController = WhenActive().JustProvide<IPcGameLibraryController>(this, Name);
        }

        /// <summary>The ID of the library.</summary>
        public PcGameLibraryId Id { get; }

        /// <summary>The library's controller, valid while the library is active.</summary>
        public Scoped<IPcGameLibraryController> AsScopedController { get; }

        /// <inheritdoc />
        public Scoped<IPcGameController> GetPcGameControllerScope(string packageName)
        {
            _log.Info($"{packageName} is not held by {Name}.");
            return Scoped<IPcGameController>.Invalidated;
        }

        /// <inheritdoc />
        public IStateObservable<Api.PcGameLibraryState> PcGameLibraryState { get; }

        /// <inheritdoc />
        public Scoped<IPcGameController> InstallGame(Hpe.Service.V1.InstallGameRequest request)
        {
            _log.Warn($"{Name} has no installer for PC games; {request.PackageName} is not installed.");
            return Scoped<IPcGameController>.Invalidated;
        }

        /// <inheritdoc />
        public Task CancelInstallAsync(Hpe.Service.V1.CancelInstallRequest request)
        {
            _log.Info($"No install of {request.PackageName} runs in {Name}; nothing to cancel.");
            return Task.CompletedTask;
        }

        protected override Task OnActivatingAsync() => AddGuardiansAsync(_accountScope);
    }
}
