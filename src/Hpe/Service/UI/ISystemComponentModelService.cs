namespace Google.Hpe.Service.UI;

/// <summary>
/// Provides ability to retrieve UI System Component Model items.
/// </summary>
public interface ISystemComponentModelService
{
    /// <summary>
    /// Create a new context menu.
    /// </summary>
    /// <returns>a new menu.</returns>
    IContextMenu CreateContextMenu();
}
