using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// An instance is the connection between a PC User ID and a Play Games PC Account. This provides both
    /// sides - the Play Games PC Service that exposes the per-User settings, and the synchronization - and
    /// the Play Games PC Client, which receives notifications about setting changes.
    /// </summary>
    public interface IInstanceScope : IScope, IScopeHost, IInstanceController
    {
        /// <summary>
        /// Cast to IScope.
        /// </summary>
        Scope AsScope { get; }

        /// <summary>
        /// Returns an owning scope to the controller. The returned scope will outlive this Instance if it is
        /// not destroyed. When the Instance is destroyed, all calls to IInstanceController will throw.
        /// </summary>
        Scoped<IInstanceController> AsScopedController { get; }

        /// <summary>
        /// The email of the associated PC account.
        /// </summary>
        string Email { get; }

        /// <summary>
        /// Represents the callbacks available to the holder (owner) of the Instance. The InstancesController is
        /// the only holder - it holds a ScopedPtr over the Instance object. Forming a reference cycle.
        /// </summary>
        public interface IOwnerCallbacks
        {
            /// <summary>
            /// Called when SetAsForeground is called on an instance's Controller.
            /// </summary>
            void SetAsForeground(IInstanceScope instance);
        }

        /// <summary>
        /// Factory class for creating the IInstanceScope object.
        /// </summary>
        public interface IFactory
        {
            /// <summary>
            /// Creates an instance based on the provided arguments.
            /// </summary>
            /// <returns>Returns the corresponding IInstanceScope object.</returns>
            IInstanceScope Create(
                IOwnerCallbacks owner,
                Scoped<IAccountController> accountScope,
                Scoped<IAndroidUserController> androidUserScope,
                Scoped<AppLibraryId> appLibraryIdScope,
                MutableProtoObservable<Instances.InstanceState> instanceState);
        }
    }
}
