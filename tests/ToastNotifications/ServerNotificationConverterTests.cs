using Google.Hpe.Service.ToastNotifications;
using Google.Hpe.Shared.V1;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Xunit;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.Tests.ToastNotifications;

public sealed class ServerNotificationConverterTests
{
    private static NotificationAction DeepLink(string url) => new() { OpenDeepLink = new ActionOpenDeeplink { Url = url } };

    private static NotificationAction Dismiss() => new() { Dismiss = new NotificationAction.Types.Dismiss() };

    private static Notification Valid() => new()
    {
        Id = new NotificationId { Id = "n1" },
        Message = new NotificationMessage { TitleText = "Title", Action = DeepLink("googleplaygames://deeplink/home") },
    };

    [Fact]
    public void ValidationRequiresIdTextAndANonDismissDefaultActionAndAPrimaryBeforeASecondaryButton()
    {
        Assert.True(ServerNotificationConverter.IsValidNotification(Valid()));

        var noId = Valid();
        noId.Id = null;
        var noText = Valid();
        noText.Message.ClearTitleText();
        var dismissDefault = Valid();
        dismissDefault.Message.Action = Dismiss();
        var emptyCampaign = Valid();
        emptyCampaign.Analytics = new Notification.Types.Analytics { CampaignId = " " };
        var secondaryOnly = Valid();
        secondaryOnly.Message.SecondaryButton = new NotificationButton { Text = "Later", Action = Dismiss() };

        Assert.All(new[] { noId, noText, dismissDefault, emptyCampaign, secondaryOnly },
            n => Assert.False(ServerNotificationConverter.IsValidNotification(n)));
        Assert.Throws<ArgumentException>(() =>
            ServerNotificationConverter.ConvertToToast(secondaryOnly, null!, "i", "a"));
    }

    [Fact]
    public void ConversionCarriesIdCategoryCampaignDeepLinkAndButtonRoles()
    {
        var notification = Valid();
        notification.Metadata = new NotificationMetadata { Category = NotificationCategory.Features };
        notification.Analytics = new Notification.Types.Analytics { CampaignId = "c7" };
        notification.Message.PrimaryButton = new NotificationButton { Text = "Open", Action = DeepLink("googleplaygames://x") };
        notification.Message.SecondaryButton = new NotificationButton { Text = "Later", Action = Dismiss() };

        var toast = ServerNotificationConverter.ConvertToToast(notification, new Uri("file:///c:/i.png"), "inst", "attr");

        Assert.Equal(ToastNotificationType.Server, toast.NotificationType);
        Assert.Equal(NotificationCategory.Features, toast.NotificationCategory);
        Assert.Equal("n1", toast.Tag);
        Assert.Equal(NotificationActionType.Protocol, toast.DefaultAction);
        Assert.Equal("googleplaygames://deeplink/home", toast.DefaultDeepLinkUrl);
        Assert.Equal(new[] { ("serverNotificationId", "n1"), ("serverCampaignId", "c7") },
            toast.Arguments.Select(a => (a.Key, a.Value)));
        Assert.Equal(new[] { (NotificationActionType.Protocol, ActivationButton.Action, "googleplaygames://x"),
                             (NotificationActionType.Dismiss, ActivationButton.Dismiss, (string?)null) },
            toast.Buttons.Select(b => (b.Action, b.ActivationButton, (string?)b.DeepLinkUrl)));
    }
}
