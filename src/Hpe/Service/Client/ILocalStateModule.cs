using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Ipc;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Module for the GooglePlayGames stage of the Visible scope; it starts the local state sync
    /// and picks which instance's local state is published to the client. The sync can only be
    /// started once per module, so callers must not retry after a successful start.
    /// </summary>
    public interface ILocalStateModule : IModule<Visible, GooglePlayGames>
    {
        /// <summary>
        /// Start syncing local state changes to the client with the given cancellation token to terminate the
        /// sync.
        /// This method blocks the caller until the first set of local states has been retrieved.
        /// This will throw an exception if the sync has already been started.
        /// </summary>
        /// <param name="ipcDispatcher">IPC dispatcher to send datagrams to s-p.</param>
        /// <param name="cancelToken">Cancellation token to stop the sync.</param>
        Task StartSyncAndWaitForFirstStateAsync(IIpcDispatcher<V1.Datagram> ipcDispatcher,
            CancellationToken cancelToken);

        /// <summary>
        /// Sets which instance of LocalState to use as active, which publishes the active instance of
        /// local state.
        /// </summary>
        void SetActiveInstance(Instances.InstanceId instanceId);
    }

    // For testing.
    internal interface ILocalStateModuleTestInterface : ILocalStateModule
    {
        /// <summary>
        /// Wait for the local state to finish and become ready.
        /// </summary>
        Task WaitForInitializationAsync();

        /// <summary>
        /// Update local state manually by checking its previous and current states.
        /// </summary>
        Task ProcessLocalStateChangesAsync();
    }
}
