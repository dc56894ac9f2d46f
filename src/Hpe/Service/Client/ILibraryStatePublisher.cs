using Google.Hpe.Scoping;
using Google.Hpe.Service.Instances;
using Google.Play.Games.Ipc;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Publishes Library State snapshots. The instance of this object is shared across multiple
    /// instance states so each instance can publish its own async streams of Library State snapshots.
    /// </summary>
    public interface ILibraryStatePublisher : IScope
    {
        /// <summary>
        /// Sets the active instance of Library State. Library State will return the snapshot for
        /// the chosen instance.
        /// </summary>
        void SetActiveInstance(InstanceId instanceId);

        /// <summary>
        /// A factory to create a new instance of LibraryStatePublisher.
        /// </summary>
        public interface IFactory
        {
            /// <summary>
            /// Creates instance of a LibraryStatePublisher using given active instance id,
            /// flags controller and IPC dispatcher.
            /// </summary>
            ILibraryStatePublisher Create(
                InstanceId activeInstanceId,
                IPhenotypeFlagsController flagsController,
                IIpcDispatcher<V1.Datagram> ipcDispatcher);
        }
    }
}
