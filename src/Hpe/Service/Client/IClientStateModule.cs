using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Exposes client state.
    /// </summary>
    public interface IClientStateModule
    {
        IStateObservable<ClientModuleState> ObservableClientModuleState { get; }

        // We have the internals here so ClientModule can change the state and ClientProcessModule can check it.
        // This isn't an issue because both SurfacesModule and AppSessionModule both require access to this as well.
        internal IClientStateMutation Mutation { get; }

        /// <summary>
        /// Internal mutation of client state.
        /// </summary>
        internal interface IClientStateMutation
        {
            void ToNotRunning();
            /// <summary>
            /// When updateLastClientLaunchTimestamp is true, the last launch time is also recorded.
            /// </summary>
            void ToRunning(bool updateLastClientLaunchTimestamp);
            void SetDesktopClientState(V1.DesktopClientState desktopClientState);
        }
    }
}
