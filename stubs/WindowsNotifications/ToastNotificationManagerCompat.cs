// Stand-in for ToastNotificationManagerCompat of Microsoft.Toolkit.Uwp.Notifications: the package's own
// class calls the WinRT notification platform, whose projection can't be used here (built for a newer
// .NET). Declared in the package's namespace, this class is used in place of the package's one. Toasts go
// to an in-memory history. A click reaches the app as Windows starts it for one: the process is started with
// -ToastActivated and the click's arguments after it, and OnActivated is raised with those arguments once, for
// the first handler that subscribes. A click on a shown toast while the app runs reaches the running process, as
// Windows hands it to the app's registered activator: Click, the stand-in's own member (the user's click), raises
// OnActivated for every handler with the toast's arguments.
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// The app's toast notifier, notification history and toast activation.
/// </summary>
public static class ToastNotificationManagerCompat
{
    /// <summary>The command line argument Windows starts the app with when a toast is clicked.</summary>
    private const string ToastActivatedLaunchArg = "-ToastActivated";

    private static OnActivated? _onActivated;
    private static int _launchActivationDelivered;

    /// <summary>The command line Windows started this process with.</summary>
    internal static Func<string[]> CommandLineArgs { get; set; } = Environment.GetCommandLineArgs;

    /// <summary>
    /// Raised when the user clicks one of the app's toasts. When the process was started for a click, the first
    /// handler gets that click as it subscribes.
    /// </summary>
    public static event OnActivated? OnActivated
    {
        add
        {
            _onActivated += value;
            var args = CommandLineArgs();
            var index = Array.IndexOf(args, ToastActivatedLaunchArg);
            if (index >= 0 && Interlocked.Exchange(ref _launchActivationDelivered, 1) == 0)
            {
                value?.Invoke(new ToastNotificationActivatedEventArgsCompat
                {
                    Argument = string.Join(" ", args.Skip(index + 1)),
                });
            }
        }
        remove => _onActivated -= value;
    }

    /// <summary>The toasts the app has shown and not yet removed.</summary>
    public static ToastNotificationHistoryCompat History { get; } = new();

    public static ToastNotifier CreateToastNotifier() => new(History);

    /// <summary>True when Windows started this process for a click on a toast.</summary>
    public static bool WasCurrentProcessToastActivated() =>
        CommandLineArgs().Contains(ToastActivatedLaunchArg);

    /// <summary>
    /// The user's click on the body of a toast the app showed, while the app runs: raises OnActivated for every handler
    /// with the toast's arguments (its <c>launch</c> attribute).
    /// </summary>
    internal static void Click(ToastNotification toast) =>
        _onActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat
        {
            Argument = XDocument.Parse(toast.Content).Root?.Attribute("launch")?.Value ?? "",
        });

    /// <summary>Removes every toast the app has shown.</summary>
    public static void Uninstall() => History.Clear();
}
