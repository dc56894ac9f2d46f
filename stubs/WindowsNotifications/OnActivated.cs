// Stand-in for the OnActivated delegate of Microsoft.Toolkit.Uwp.Notifications, whose activation arguments
// come from the WinRT notification platform that can't be used here (built for a newer .NET).
namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// Handles a click on one of the app's toasts.
/// </summary>
public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);
