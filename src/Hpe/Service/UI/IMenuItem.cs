namespace Google.Hpe.Service.UI;

using System.Windows;

/// <summary>
/// A menu item
/// </summary>
public interface IMenuItem : IMenuItemCollection
{
    /// <summary>
    /// Is the menu item toggled (as a checkbox).
    /// </summary>
    bool Checked { get; set; }

    /// <summary>
    /// Is the menu item enabled (interactable).
    /// </summary>
    bool Enabled { get; set; }

    /// <summary>
    /// Invoked when the user clicks on the menu item.
    /// </summary>
    event RoutedEventHandler Click;
}
