using System.Globalization;

namespace Google.Hpe.Utils.Localization;

/// <summary>
/// Picks the culture of the user interface.
/// </summary>
public static class Culture
{
    /// <summary>
    /// The culture named by <paramref name="overrideLocale"/> when it names one; otherwise the user's UI
    /// culture.
    /// </summary>
    public static CultureInfo GetUiCulture(string? overrideLocale)
    {
        if (!string.IsNullOrWhiteSpace(overrideLocale))
        {
            try
            {
                return CultureInfo.GetCultureInfo(overrideLocale.Trim());
            }
            catch (CultureNotFoundException)
            {
            }
        }
        return CultureInfo.CurrentUICulture;
    }
}
