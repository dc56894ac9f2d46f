/*
 * Owns the client controller's lifetime by building controllers from a factory, each inside its
 * own scope, through a repeating scope supplier. A new controller scope becomes available only
 * after the previous scope finishes invalidating. Start and deep-link calls are forwarded to
 * whichever controller scope is current. Stopping invalidates the most recently adopted controller
 * scope and waits for that to finish. Construction also records a cold-start event with the time
 * since process start, and registers stopping as an exit task when an exit service is given.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service.Client
{
    public sealed class ClientModule : Module<Visible, GooglePlayGames>, IClientModule
    {
        private readonly IClientController.IFactory _clientControllerFactory;
        private readonly IClientStateModule _clientStateModule;
        private readonly RepeatScopeSupplier<Scoped<IClientController>> _clientControllerScopeSupplier;
        /// <summary>
        /// Set each time a controller is built, and read only by StopClientAsync.
        /// </summary>
        private IAdopted<Scope> _currentClientScope;

        public ClientModule(
            BssStartTime bssStartTime,
            IClientController.IFactory clientControllerFactory,
            IClientStateModule clientStateModule,
            IRecorderModule recorderModule,
            IExitService exitService = null)
        {
            _clientControllerFactory = clientControllerFactory.RequireNotNull();
            _clientStateModule = clientStateModule.RequireNotNull();
            // BuildClientControllerScope is the builder, so every new scope creates a fresh
            // controller and replaces _currentClientScope.
            _clientControllerScopeSupplier = Repeatedly<IClientController>(BuildClientControllerScope)
                .EachAvailableAfter(ScopeHost.PreviousScopeCompletesInvalidation)
                .Lazily();

            recorderModule
                .RequireNotNull()
                .GlobalRecorderLogger
                .LogInstantEventWithMetric(BattlestarEventCode.ProcessStartupColdStart, bssStartTime.RequireNotNull()
                    .GetTimeSinceStartMs());

            // With no exit service, the client is never stopped automatically on exit.
            exitService?.AddExitTask(StopClientAsync);
        }

        public IStateObservable<ClientModuleState> ObservableClientModuleState => _clientStateModule
            .ObservableClientModuleState;

        /// <summary>
        /// Each call asks the supplier for the scope that is current at that moment, so calls made
        /// after a stop reach whichever controller scope comes next.
        /// </summary>
        public Scoped<IClientController> GetClientController() => _clientControllerScopeSupplier.GetCurrentScope();

        public async Task StartClientAsync(bool isUserRequested)
        {
            await WhenActive(GetClientController())
                .AsyncCall((c, _) => c.StartClientAsync(isUserRequested));
        }

        public async Task OpenDeepLinkAsync(string url)
        {
            await WhenActive(GetClientController())
                .AsyncCall((c, _) => c.OpenDeepLinkAsync(url));
        }

        public Task StopClientAsync()
        {
            // Returns a completed task when no controller has been built yet or its scope is
            // already invalid, so there is nothing to stop.
            if (_currentClientScope is not { Scope.IsValid: true } adoptedScope)
            {
                return Task.CompletedTask;
            }

            // The scope is invalidated first, and the returned task then waits for the
            // invalidation to finish.
            adoptedScope.Invalidate();
            return adoptedScope.Scope.WaitForInvalidationAsync();
        }

        private BuiltScopedEntity<IClientController> BuildClientControllerScope(IScope _)
        {
            var clientController = _clientControllerFactory.Create();
            // Only the newest controller's scope is kept, so StopClientAsync can only stop the
            // latest controller.
            _currentClientScope = Adopt(clientController.AsScope);
            _log.Info($"Starting {clientController.GetType()}");
            // The controller is provided only through its own scope's WhenActive wrapper.
            return WhenActive(clientController.AsScope).JustProvide(clientController);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
