namespace Google.Hpe.Service.Theme;

using Google.Hpe.Service.Theme.API;

/// <summary>
/// An interface extension for the Theme module which also provides hooks to register owned services.
/// </summary>
internal interface IThemeModuleTestInterface : IThemeModule
{
    /// <summary>
    /// Invokes the user preference change event
    /// </summary>
    /// <param name="args">are the additional arguments corresponding to the event</param>
    void InvokeUserPreferenceChangedEvent(Microsoft.Win32.UserPreferenceChangedEventArgs args);
}
