// Stand-in for Windows.UI.Notifications.ToastNotification, a WinRT type of the Windows notification
// platform, whose projection can't be used here (built for a newer .NET). It keeps the toast's content
// and the fields the program sets on it.
namespace Windows.UI.Notifications;

/// <summary>
/// A toast: its content (toast XML) and the group and tag it can later be found and removed by.
/// </summary>
public sealed class ToastNotification
{
    public ToastNotification(string content)
    {
        Content = content;
    }

    /// <summary>The toast XML.</summary>
    public string Content { get; }

    public string Group { get; set; } = "";

    public string Tag { get; set; } = "";

    /// <summary>True to put the toast straight into the action center, without a popup.</summary>
    public bool SuppressPopup { get; set; }
}
