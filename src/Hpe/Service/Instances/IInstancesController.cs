using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Controller for the instances. This object will remain available during the session as long as the
    /// InstancesModule is not destroyed. This object allows for creation and removal of instances in the
    /// system.
    /// </summary>
    public interface IInstancesController
    {
        /// <summary>
        /// Returns a scope which does not guarantee that the instance will remain. The caller must call
        /// IsValid before using the returned scope, or IInstanceController calls will throw. The emptiness of
        /// the scope does not necessarily reflect whether the instance is available - only whether it
        /// existed in the state at the time of the call.
        /// </summary>
        Scoped<IInstanceController> GetInstanceScope(InstanceId instanceId);

        /// <summary>
        /// The scope guarantees the duration of the specific account where the caller can participate in
        /// the instance. When this request becomes invalid, the owning InstancesModule has been destroyed
        /// and this scope will shortly be empty. Caller can safely call into the associated IInstanceController.
        /// </summary>
        Scoped<IInstanceController> GetForegroundInstanceScope();

        /// <summary>
        /// Creates and returns an instance. The associated account must be available at the time of the
        /// call. All associated services will be created as preemptible scopes.
        /// This can be used simply to fetch an instance, as it will automatically switch the last called
        /// instance to background.
        /// </summary>
        Scoped<IInstanceController> AddInstance(IAccountController account);
    }
}
