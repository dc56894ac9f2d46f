using Jab;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Registrations of the toast activation handlers: the default one and each typed one.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IDefaultToastActivationHandler), typeof(DefaultToastActivationHandler))]
    [Singleton(typeof(ITypedToastActivationHandler), typeof(GamesReinstallCompleteNotificationActivationHandler))]
    public interface IToastNotificationsServiceProvider
    {
    }
}
