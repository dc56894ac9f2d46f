namespace Google.Play.Games.OmahaInteg;

/// <summary>
/// The updater's "ap" value of an installation: the cohort the installation follows, then any
/// auto-update tags, each joined by '-' (for example "beta-audisabled").
/// </summary>
public sealed class ApValue
{
    /// <summary>The tag written when auto-update was turned off.</summary>
    public const string AutoUpdateDisabledTag = "audisabled";

    /// <summary>The tag the legacy installer wrote to turn auto-update off by default.</summary>
    public const string LegacyAutoUpdateDisabledTag = "noupdate";

    private ApValue(string cohort, bool isAutoUpdateEnabled, bool isAutoUpdateDisabledLegacy)
    {
        Cohort = cohort;
        IsAutoUpdateEnabled = isAutoUpdateEnabled;
        IsAutoUpdateDisabledLegacy = isAutoUpdateDisabledLegacy;
    }

    /// <summary>The cohort: the ap value without its auto-update tags; empty for the main channel.</summary>
    public string Cohort { get; }

    /// <summary>Whether the updater applies new versions on its own.</summary>
    public bool IsAutoUpdateEnabled { get; }

    /// <summary>Whether auto-update is off through the legacy installer's tag.</summary>
    public bool IsAutoUpdateDisabledLegacy { get; }

    /// <summary>
    /// Reads an ap string. Tags are matched without regard to case; every other part stays in the
    /// cohort, so a cohort may itself hold '-'.
    /// </summary>
    public static ApValue Parse(string ap)
    {
        var cohortParts = new List<string>();
        bool disabled = false;
        bool disabledLegacy = false;
        foreach (string part in ap.Trim().Split('-'))
        {
            if (string.Equals(part, AutoUpdateDisabledTag, StringComparison.OrdinalIgnoreCase))
            {
                disabled = true;
            }
            else if (string.Equals(part, LegacyAutoUpdateDisabledTag, StringComparison.OrdinalIgnoreCase))
            {
                disabledLegacy = true;
            }
            else if (part.Length > 0)
            {
                cohortParts.Add(part);
            }
        }

        return new ApValue(string.Join("-", cohortParts), !disabled && !disabledLegacy, disabledLegacy);
    }
}
