using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Registrations of the toast activation handlers (the default one and each typed one) and of the notifications'
    /// state module, which starts with the <see cref="Runnable"/> stage, and the Windows toast notifier and its setting.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IToastNotificationStateModule), typeof(ToastNotificationStateModule))]
    [Transient(typeof(IEagerService<Runnable>),
        typeof(SelfStartingEagerService<Runnable, IToastNotificationStateModule>))]
    [Singleton(typeof(IDefaultToastActivationHandler), typeof(DefaultToastActivationHandler))]
    [Singleton(typeof(ITypedToastActivationHandler), typeof(GamesReinstallCompleteNotificationActivationHandler))]
    [Singleton(typeof(IToastNotificationService), typeof(ToastNotificationService))]
    [Singleton(typeof(IWindowsNotificationSettingReader), typeof(WindowsNotificationSettingReader))]
    [Singleton(typeof(IToastActivationModule), typeof(ToastActivationModule))]
    public interface IToastNotificationsServiceProvider
    {
    }
}
