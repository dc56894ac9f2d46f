using Google.Hpe.Service.ToastNotifications;
using Google.Hpe.Service.Tests.Service;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.Tests.ToastNotifications;

public sealed class ToastNotificationServiceTests
{
    /// <summary>Windows' notification setting for the app (read from the registry, which only Windows has).</summary>
    internal sealed class Setting : IWindowsNotificationSettingReader
    {
        public AppNotificationSetting AppNotificationSetting { get; set; } = AppNotificationSetting.Enabled;
    }

    [Fact]
    public async Task ShownToastsAreRemovedByTheTagTheyWereShownWithOrByTypeAndNoneIsShownWhenWindowsDisablesThem()
    {
        var setting = new Setting();
        await using var provider = BssServiceProviderTests.Create(s => s.AddSingleton<IWindowsNotificationSettingReader>(setting));
        var service = provider.GetService<IToastNotificationService>();
        const ToastNotificationType type = ToastNotificationType.PlayProtectScanResult;
        ToastNotification Toast(string tag) => new() { NotificationType = type, Tag = tag, Title = "t", HasDismissButton = true };
        // The toasts in the notification history, counted by the predicate the service hands each shown tag.
        int Shown()
        {
            var shown = 0;
            service.RemoveMatchingNotifications(type, _ => ++shown < 0);
            return shown;
        }

        Assert.True(service.TryShowNotification(Toast("android|key:1")));
        Assert.True(service.TryShowNotification(Toast("android|key:2")));
        Assert.True(service.TryShowNotification(Toast("android|key:3")));
        Assert.Equal(3, Shown());

        service.RemoveMatchingNotifications(type, tag => tag == "android|key:3");
        Assert.Equal(2, Shown());
        service.RemoveNotification(type, "android|key:1");
        Assert.Equal(1, Shown());
        service.RemoveNotifications(type);
        Assert.Equal(0, Shown());

        setting.AppNotificationSetting = AppNotificationSetting.DisabledForUser;
        Assert.False(service.TryShowNotification(Toast("android|key:3")));
        Assert.Equal(0, Shown());
    }
}
