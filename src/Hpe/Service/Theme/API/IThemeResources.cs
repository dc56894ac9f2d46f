namespace Google.Hpe.Service.Theme.API;

/// <summary>
/// The application's theme resources: the resource dictionaries of the current system theme,
/// merged into the application's resources when made.
/// </summary>
public interface IThemeResources
{
    /// <summary>Whether Windows' high contrast mode is on.</summary>
    bool IsHighContrastEnabled();
}
