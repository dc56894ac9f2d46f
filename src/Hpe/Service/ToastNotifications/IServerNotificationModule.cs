namespace Google.Hpe.Service.ToastNotifications;

using System.Threading.Tasks;

/// <summary>
/// Represents the server notification module
/// </summary>
public interface IServerNotificationModule
{
    /// <summary>
    /// Start background work to determine when notifications should be requested from the server.
    /// </summary>
    Task StartBackgroundWorkAsync();

    /// <summary>
    /// Forcibly retrieves notifications from the gateway server and displays them if applicable.
    /// </summary>
    Task ForceGetNotificationsAsync();

    /// <summary>
    /// Ignores the cache when retrieving notifications from the server.
    /// </summary>
    /// <param name="crmCampaignId">the campaign to show</param>
    /// <param name="countryCode">the countryCode to show</param>
    /// <param name="languageCode">the languageCode to show</param>
    Task GetAndShowTestCrmNotificationAsync(long crmCampaignId, string countryCode, string languageCode);
}
