// Stand-in for ToastNotificationActivatedEventArgsCompat of Microsoft.Toolkit.Uwp.Notifications, which
// carries WinRT types that can't be used here (built for a newer .NET).
namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// A click on a toast.
/// </summary>
public sealed class ToastNotificationActivatedEventArgsCompat
{
    /// <summary>The arguments of the clicked toast, button or menu item.</summary>
    public string Argument { get; init; } = "";
}
