namespace Google.Hpe.Service.UI;

/// <summary>
/// Collection of menu items.
/// </summary>
public interface IMenuItemCollection
{
    /// <summary>
    /// Creates a new menu item with the given text and adds it to the this object.  Newly 
    /// created items are appended to the end and menu is sorted.
    /// </summary>
    /// <param name="displayText">Text label that will appear in the menu, should be localized.</param>
    /// <returns>A new menu item appended to the end of this container's items.</returns>
    IMenuItem AddMenuItem(string displayText);

    /// <summary>
    /// Adds a separator to the end of the list of menu items.
    /// </summary>
    void AddSeparator();

    /// <summary>
    /// Removes all items from the collection.
    /// </summary>
    void ClearItems();
}
