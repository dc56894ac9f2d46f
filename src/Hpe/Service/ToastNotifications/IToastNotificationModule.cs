namespace Google.Hpe.Service.ToastNotifications;

using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

/// <summary>
/// Interface for the module that has a single, instantiated notification service.
/// </summary>
public interface IToastNotificationModule : IModule<Visible, GooglePlayGames>
{
    /// <summary>
    /// Displays a notification for debugging purposes.
    /// </summary>
    void ShowToastNotificationDebug();
}
