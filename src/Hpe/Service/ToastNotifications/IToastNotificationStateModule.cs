namespace Google.Hpe.Service.ToastNotifications;

using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

/// <summary>
/// Represents the Toast Notification State Module
/// </summary>
public interface IToastNotificationStateModule : IModule<Runnable, GooglePlayGames>
{
    /// <summary>
    /// A controller for modifying state (Evaluates state changes sequentially)
    /// Safe to call on BG
    /// </summary>
    Scoped<IToastNotificationStateController> Controller { get; }
}
