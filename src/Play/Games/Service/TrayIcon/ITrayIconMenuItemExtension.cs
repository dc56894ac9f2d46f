namespace Google.Play.Games.Service.TrayIcon;

/// <summary>
/// A part of the program that contributes items to the tray icon's menu; the tray icon module keeps the ones it
/// is given.
/// </summary>
public interface ITrayIconMenuItemExtension
{
}
