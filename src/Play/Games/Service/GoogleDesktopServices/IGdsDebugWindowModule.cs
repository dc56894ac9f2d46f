namespace Google.Play.Games.Service.GoogleDesktopServices;

/// <summary>
/// Shows the debug window of Google Desktop Services, from the tray icon's internal settings.
/// </summary>
public interface IGdsDebugWindowModule
{
    /// <summary>
    /// Opens a window with what this program knows of Google Desktop Services. Called on the UI thread.
    /// </summary>
    void Show();
}
