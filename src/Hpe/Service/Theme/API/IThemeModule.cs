using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Theme.API;

/// <summary>
/// Follows the Windows system theme while the program is visible.
/// </summary>
public interface IThemeModule
{
    /// <summary>The current system theme; 0 until the module has read it.</summary>
    IAsyncObservable<SystemTheme> ThemeState { get; }
}
