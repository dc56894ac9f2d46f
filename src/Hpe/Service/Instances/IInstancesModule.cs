using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Module that manages the instances in the system. An instance is a High-level abstraction
    /// which holds the relevant State and Storage to manage an individual user's communication
    /// with the Play Games service. It exposes a scoped Controller which provides an interface to
    /// create user-level observations of State and futures for Message sending.
    ///
    /// Much of this behavior is abstracted immediately by the synchronization mechanism, which will
    /// provide hooks to the accessible State. Additionally, most child modules need only scoped
    /// controllers, so they will not feel the need to hold onto this module. Instances are internal
    /// state managed by the service itself.
    /// </summary>
    public interface IInstancesModule
    {
        /// <summary>
        /// Async observable state for the instances module - relates to the set of instances currently
        /// being managed. This state also contains the foreground and background instances.
        /// </summary>
        IAsyncObservable<InstancesModuleState> ObservableState { get; }

        /// <summary>
        /// Scoped controller for the state of instances.
        /// </summary>
        Scoped<IInstancesController> Controller { get; }

        /// <summary>
        /// Returns the AppLibraryId for a given AndroidUserToken, or empty if the AndroidUserToken doesn't
        /// exist in the system.
        /// </summary>
        AppLibraryId FindAppLibraryIdByAndroidUserToken(AndroidUserToken androidUserToken);

        /// <summary>
        /// Returns the InstanceAssociations for a given InstanceId, or empty if the instance does not exist
        /// in the system.
        /// </summary>
        InstanceAssociations FindAssociationsByInstanceId(InstanceId instanceId);
    }
}
