using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.Theme.API;

/// <summary>
/// The application's theme resources: the resource dictionaries of the current system theme,
/// merged into the application's resources when made.
/// </summary>
public interface IThemeResources
{
    /// <summary>
    /// Replaces the resources of <paramref name="oldTheme"/> with those of
    /// <paramref name="newTheme"/>; an old theme of 0 means no theme was applied yet.
    /// </summary>
    void ChangeTheme(SystemTheme oldTheme, SystemTheme newTheme);

    /// <summary>Whether Windows' high contrast mode is on.</summary>
    bool IsHighContrastEnabled();
}
