using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.UserSettings
{
    public partial class UserSettingsModule
    {
        /// <summary>
        /// While the controller is active, saves the settings to the data store after every change
        /// and resets them when the last account is removed.
        /// </summary>
        private Task ManageStateCacheWhileActiveAsync(CancellationToken ct)
        {
            return Task.WhenAll(
                _statePersister.Run(_stateCache, state => _dataStore.SaveAsync(state), ct),
                ObserveEmailChangesToDeleteUserSettingsAsync(ct));
        }
    }
}
