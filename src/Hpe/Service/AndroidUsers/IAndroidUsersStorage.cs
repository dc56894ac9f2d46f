using System.Threading.Tasks;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// Stores and loads the persisted state of the Android users, and reads what earlier versions
    /// kept elsewhere about the system user.
    /// </summary>
    public interface IAndroidUsersStorage
    {
        /// <summary>
        /// Loads the stored state; an empty state when nothing is stored or it can't be read.
        /// </summary>
        PersistedAndroidUsersState Load();

        /// <summary>
        /// Replaces the stored state with the given one.
        /// </summary>
        Task SaveAsync(PersistedAndroidUsersState persistedAndroidUsersState);

        /// <summary>
        /// The device id and consistency token that earlier versions kept in the emulator state.
        /// </summary>
        (ulong deviceId, string consistencyToken) LoadLegacySystemUserDeviceInfo();

        /// <summary>
        /// The reset purchase auth settings request that earlier versions kept in their own
        /// storage, or null when there is none.
        /// </summary>
        Google.Hpe.Service.V1.ResetPurchaseAuthSettingsRequest LoadLegacyResetPurchaseAuthSettingsRequest();
    }
}
