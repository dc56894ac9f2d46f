namespace Google.Hpe.Service.UI;

using System.Windows.Threading;

/// <summary>
/// The main application menu
/// </summary>
public interface IContextMenu : IMenuItemCollection
{
    /// <summary>
    /// Factory
    /// </summary>
    /// <returns> a new notify icon.</returns>
    INotifyIcon CreateNotifyIcon();

    /// <summary>
    /// Dispatcher for executing functions on this objects's thread.
    /// </summary>
    Dispatcher Dispatcher { get; }

    /// <summary>
    /// Does a non-blocking check to see if this object's thread is the current thread.
    /// <see cref="Dispatcher.CheckAccess"/>.
    /// </summary>
    bool InvokeRequired { get; }

    /// <summary>
    /// Schedule a task to be run in the dispatcher queue, in the same context as this object.
    /// </summary>
    void BeginInvoke(System.Delegate method);

    /// <summary>
    /// Attempts to click a top level menu item with the specified name.
    /// </summary>
    /// <param name="name">name of menu item to click.</param>
    /// <returns>True if a menu item was found, otherwise false.</returns>
    bool TryClickMenuItemByName(string name);
}
