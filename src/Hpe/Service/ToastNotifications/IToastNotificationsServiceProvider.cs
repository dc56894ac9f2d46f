using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Registrations of the toast activation module, its handlers (the default one and each typed one) and its command
    /// handler; of the notifications' state module, which starts with the <see cref="Runnable"/> stage; of the toast
    /// notification module, which starts with the <see cref="Visible"/> stage, and the server notification module; and
    /// of the Windows toast notifier and its setting.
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
    [Singleton(typeof(ITypedToastActivationHandler), typeof(ServerNotificationActivationHandler))]
    [Singleton(typeof(ITypedToastActivationHandler), typeof(AndroidNotificationActivationHandler))]
    [Singleton(typeof(ITypedToastActivationHandler), typeof(GameDownloadCompleteNotificationActivationHandler))]
    [Singleton(typeof(CommandHandler), typeof(ToastActivationCommandHandler))]
    [Singleton(typeof(CommandHandler), typeof(ServerNotificationCommandHandler))]
    [Singleton(typeof(INotificationAttributionHelper), typeof(NotificationAttributionHelper))]
    [Singleton(typeof(IServerNotificationModule), typeof(ServerNotificationModule))]
    [Singleton(typeof(IToastNotificationModule), typeof(ToastNotificationModule))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IToastNotificationModule>))]
    public interface IToastNotificationsServiceProvider
    {
    }
}
