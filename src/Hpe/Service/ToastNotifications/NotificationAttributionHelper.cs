/*
 * Builds the attribution text that lets a toast show which account it belongs to. The text is a
 * gamer tag, and it is returned only when the instances module's current state holds more than one
 * instance. With a single instance, or when no current state is available, the text is empty.
 * GetInstanceIdAndAttributionText searches the instances for a matching app library id, while
 * GetAttributionTextForInstance starts from an instance id the caller already knows.
 */
using System.Linq;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Computes an instance's attribution text for toast notifications when there might be multiple accounts.
    /// </summary>
    public class NotificationAttributionHelper : INotificationAttributionHelper
    {
        private readonly IInstancesModule _instancesModule;

        /// <param name="instancesModule">The instances module to get attribution info from.</param>
        public NotificationAttributionHelper(IInstancesModule instancesModule)
        {
            _instancesModule = Require.NotNull(instancesModule);
        }

        /// <inheritdoc/>
        public (InstanceId, string) GetInstanceIdAndAttributionText(AppLibraryId androidAppLibraryId)
        {
            // Find any instance exposing androidAppLibraryId
            if (_instancesModule.ObservableState.TryGetCurrentState(out var instancesModuleState))
            {
                var instances = instancesModuleState.Instances;
                // Returns on the first match, so if several instances expose the same app library
                // id, the first one the enumeration yields wins.
                foreach ((var instanceId, var instanceState) in instances)
                {
                    if (instanceState.Associations.AppLibraryId == androidAppLibraryId)
                    {
                        // Example: with two instances, the matching instance's gamer tag is used,
                        // or an empty string if it has no player info; with one instance the text
                        // is always empty.
                        var attributionText = instances.Count > 1
                            ? instanceState.Associations.PgsPlayerInfo?.GamerTag ?? ""
                            : "";

                        return (instanceState.InstanceId, attributionText);
                    }
                }
            }
            // When there is no current state or no match, the instance id is null, so callers must
            // handle a null id.
            return (null, "");
        }

        /// <inheritdoc/>
        public string GetAttributionTextForInstance(InstanceId instanceId)
        {
            // The count check runs before the associations lookup, so with a single instance the
            // lookup is never made.
            if (_instancesModule.ObservableState.TryGetCurrentState(out var instancesModuleState) && instancesModuleState.Instances.Count > 1)
            {
                return _instancesModule.FindAssociationsByInstanceId(instanceId)?.PgsPlayerInfo?.GamerTag ?? "";
            }
            return "";
        }
    }
}
