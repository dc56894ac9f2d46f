namespace Google.Hpe.Service.UI;

using System.Drawing;
using System.Windows;

/// <summary>
/// Notify icon
/// </summary>
public interface INotifyIcon
{
    /// <summary>
    /// Icon used in notify area.
    /// </summary>
    Icon Icon { get; set; }

    /// <summary>
    /// The text shown in tooltip.
    /// </summary>
    string Text { get; set; }

    /// <summary>
    /// Icon's visibility in the notification area.
    /// </summary>
    bool Visible { get; set; }

    /// <summary>
    /// Invoked when the user double clicked on the icon.
    /// </summary>
    event RoutedEventHandler DoubleClick;
}
