/*
 * Chooses the UI culture once, when constructed, from an optional locale-override setting. It
 * pushes that culture into the static resource classes of several assemblies so their strings
 * localize together, then answers language and region queries from the stored culture.
 */
using System.Globalization;

using Google.Hpe.Utils.Localization;

using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service;

public sealed class CultureProvider : ICultureProvider
{
  private static readonly Logger _log = Logger.ForEnclosingType();
  private CultureInfo _culture;

  public CultureProvider()
  {
    InitializeCulture();
  }

  /// <summary>
  /// Two-letter ISO code, for example "en" for en-US.
  /// </summary>
  public string GetLanguage() =>_culture.TwoLetterISOLanguageName;

  /// <summary>
  /// A neutral culture such as "fr" carries no region, so the OS's current region is used; a
  /// specific culture such as "fr-CA" gives "CA".
  /// </summary>
  public string GetRegion()
  {
    if (!_culture.IsNeutralCulture)
    {
      var regionInfo = new RegionInfo(_culture.Name);
      return regionInfo.TwoLetterISORegionName;
    }

    return RegionInfo.CurrentRegion.TwoLetterISORegionName;
  }

  /// <summary>
  /// Runs from the constructor, so _culture is set before either getter can be called.
  /// </summary>
  private void InitializeCulture()
  {
    CultureInfo culture = Culture.GetUiCulture(Properties.Settings.Default.OverrideLocale);
    _culture = culture;
    // These assignments are static, so every later resource lookup in the process uses this
    // culture.
    Google.Play.Games.WpfUtils.Localization.Layout.Culture = culture;
    StringResources.Culture = culture;
    Google.Play.Games.Feedback.Properties.Resources.Culture = culture;
    _log.Info($"UI culture: {culture.Name}");
  }
}
