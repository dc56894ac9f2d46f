// Stand-in for ToastNotificationHistoryCompat of Microsoft.Toolkit.Uwp.Notifications, which manages the
// app's toasts in the Windows action center through WinRT types that can't be used here (built for a newer
// .NET). It keeps the toasts the app has shown in memory.
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// The toasts the app has shown and not yet removed.
/// </summary>
public sealed class ToastNotificationHistoryCompat
{
    private readonly List<ToastNotification> _toasts = new();

    public IReadOnlyList<ToastNotification> GetHistory()
    {
        lock (_toasts)
        {
            return _toasts.ToList();
        }
    }

    /// <summary>Removes the toast with the given tag in the given group.</summary>
    public void Remove(string tag, string group)
    {
        lock (_toasts)
        {
            _toasts.RemoveAll(toast => toast.Tag == tag && toast.Group == group);
        }
    }

    /// <summary>Removes every toast of the group.</summary>
    public void RemoveGroup(string group)
    {
        lock (_toasts)
        {
            _toasts.RemoveAll(toast => toast.Group == group);
        }
    }

    /// <summary>Keeps a shown toast, in place of the one with the same tag and group.</summary>
    internal void Add(ToastNotification toast)
    {
        lock (_toasts)
        {
            _toasts.RemoveAll(shown => shown.Tag == toast.Tag && shown.Group == toast.Group);
            _toasts.Add(toast);
        }
    }

    internal void Clear()
    {
        lock (_toasts)
        {
            _toasts.Clear();
        }
    }
}
