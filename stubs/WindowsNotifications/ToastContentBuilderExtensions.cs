// Stand-in for ToastContentBuilder.Show of Microsoft.Toolkit.Uwp.Notifications, which hands the toast to
// the WinRT notification platform that can't be used here (built for a newer .NET). It shows the built
// toast through the stand-in notifier.
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// Shows the toast a <see cref="ToastContentBuilder"/> built.
/// </summary>
public static class ToastContentBuilderExtensions
{
    /// <summary>Shows the toast, after <paramref name="customize"/> has set its group, tag and popup.</summary>
    public static void Show(this ToastContentBuilder builder, Action<ToastNotification> customize)
    {
        var toast = new ToastNotification(builder.Content.GetContent());
        customize(toast);
        ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
    }
}
