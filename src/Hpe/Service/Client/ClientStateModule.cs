/*
 * Holds the client module's observable state, which starts as NotRunning with the last launch time
 * loaded from the data store. The class is also its own mutation interface, so state changes go
 * through that interface. Each mutation edits the state inside a Mutate scope, and ToRunning can
 * also save the launch time.
 */
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Client
{
    public class ClientStateModule : IClientStateModule, IClientStateModule.IClientStateMutation
    {
        private readonly IDataStore _dataStore;
        private readonly IClock _clock;
        private readonly MutableProtoObservable<ClientModuleState> _clientModuleState;

        public ClientStateModule(IDataStore dataStore, IClock clock)
        {
            _dataStore = Require.NotNull(dataStore);
            _clock = Require.NotNull(clock);

            _clientModuleState = new MutableProtoObservable<ClientModuleState>(
                new ClientModuleState()
                {
                    NotRunning = new ClientModuleState.Types.NotRunning(),
                    LastClientLaunchTimestampMs = dataStore.Load<PersistentClientModuleState>().LastClientLaunchTimestampMs
                });
        }

        /// <summary>
        /// Consumers get a read-only observable view; only the mutation methods below change the
        /// state.
        /// </summary>
        public IStateObservable<ClientModuleState> ObservableClientModuleState => _clientModuleState.AsStateObservable;

        /// <summary>
        /// Returns this object, so the mutation methods are reachable only through the interface
        /// cast.
        /// </summary>
        IClientStateModule.IClientStateMutation IClientStateModule.Mutation => this;

        void IClientStateModule.IClientStateMutation.ToNotRunning()
        {
            using var mutate = _clientModuleState.Mutate(out var state);
            state.NotRunning = new ClientModuleState.Types.NotRunning();
        }

        void IClientStateModule.IClientStateMutation.ToRunning(bool updateLastClientLaunchTimestamp)
        {
            // The time is read once, so StartedTimestampMs and the saved launch time always match.
            var currentTimestampMs = _clock.Now.ToUnixTimeMilliseconds();

            using (_clientModuleState.Mutate(out var state))
            {
                state.Running = new ClientModuleState.Types.Running { StartedTimestampMs = currentTimestampMs };
                // Returning here ends the using scope, which applies the Running change but skips
                // both the launch-time update and the save.
                if (!updateLastClientLaunchTimestamp)
                    return;

                state.LastClientLaunchTimestampMs = currentTimestampMs;
            }

            // Update the local storage last client run state.
            var persistentState = new PersistentClientModuleState { LastClientLaunchTimestampMs = currentTimestampMs };
            // The save starts only after the mutation scope has closed, and it uses the same
            // timestamp as the observable state.
            _dataStore.SaveAsync(persistentState);
        }

        void IClientStateModule.IClientStateMutation.SetDesktopClientState(DesktopClientState desktopClientState)
        {
            using var mutate = _clientModuleState.Mutate(out var state);
            state.ClientState = desktopClientState;
        }
    }
}
