// Stand-in for ToastNotificationManagerCompat of Microsoft.Toolkit.Uwp.Notifications: the package's own
// class calls the WinRT notification platform, whose projection can't be used here (built for a newer
// .NET). Declared in the package's namespace, this class is used in place of the package's one. Toasts go
// to an in-memory history; nothing activates a toast, so OnActivated is never raised here.
using System.Linq;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// The app's toast notifier, notification history and toast activation.
/// </summary>
public static class ToastNotificationManagerCompat
{
    /// <summary>The command line argument Windows starts the app with when a toast is clicked.</summary>
    private const string ToastActivatedLaunchArg = "-ToastActivated";

    /// <summary>Raised when the user clicks one of the app's toasts.</summary>
#pragma warning disable CS0067 // Nothing clicks a toast here.
    public static event OnActivated? OnActivated;
#pragma warning restore CS0067

    /// <summary>The toasts the app has shown and not yet removed.</summary>
    public static ToastNotificationHistoryCompat History { get; } = new();

    public static ToastNotifier CreateToastNotifier() => new(History);

    /// <summary>True when Windows started this process for a click on a toast.</summary>
    public static bool WasCurrentProcessToastActivated() =>
        Environment.GetCommandLineArgs().Contains(ToastActivatedLaunchArg);

    /// <summary>Removes every toast the app has shown.</summary>
    public static void Uninstall() => History.Clear();
}
