using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Controller for Service Provider has to link instances to valid Battlestar accounts.
    /// </summary>
    public interface IInstanceController
    {
        /// <summary>
        /// The id for the Instance.
        /// </summary>
        InstanceId InstanceId { get; }

        /// <summary>
        /// The controller exposed by the AccountsModule, relating to the account used by this Instance.
        /// </summary>
        IAccountController AccountController { get; }

        /// <summary>
        /// The controller exposed by the AccountsModule, relating to the Android user used by this Instance.
        /// </summary>
        IAndroidUserController AndroidUserController { get; }

        /// <summary>
        /// The AppLibraryId mounted to this Instance.
        /// </summary>
        AppLibraryId AppLibraryId { get; }

        /// <summary>
        /// The scope for the PcGameLibrary.
        /// </summary>
        Scoped<IPcGameLibraryController> PcGameLibraryScope { get; }

        /// <summary>
        /// The recorder logger for this instance.
        /// </summary>
        IRecorderLogger RecorderLogger { get; }

        /// <summary>
        /// Allow clients to set the instance as foreground. Setting the InstanceController as foreground causes
        /// all socket connections to be dedicated to this Instance, and all updates to be delivered to this
        /// instance. This is an asynchronous operation, and it cannot be strongly guaranteed that all connections
        /// have switched completely.
        /// </summary>
        void SetAsForeground();

        /// <summary>
        /// Updates Instance state with profile info.
        /// </summary>
        void UpdateProfileInfoState(
            Google.Play.Gateway.Adapter.Battlestar.V1.Proto.ProfileInfo newProfile,
            ProfileUpdateSource updateSource);

        /// <summary>
        /// Removes the Instance and encompassing scopes. This is a terminal event for the Instance, and this
        /// IInstanceController should not be reused after calling Remove.
        /// </summary>
        void Remove();

        /// <summary>
        /// Returns the user profile for this instance, or null if we don't have one yet. The returned proto
        /// is owned by this instance controller and must not be modified.
        /// </summary>
        UserProfile GetUserProfile();
    }
}
