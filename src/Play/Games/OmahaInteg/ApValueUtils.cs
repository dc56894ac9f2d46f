using Microsoft.Win32;

namespace Google.Play.Games.OmahaInteg;

/// <summary>
/// Reads the updater's "ap" value from an installation's ClientState registry key.
/// </summary>
public static class ApValueUtils
{
    /// <summary>The name of the registry value that holds the ap string.</summary>
    public const string ApValueName = "ap";

    /// <summary>The outcome of reading the ap value.</summary>
    public enum ApResult
    {
        /// <summary>The value was read and parsed.</summary>
        Successful,

        /// <summary>The key has no ap value.</summary>
        NotFound,

        /// <summary>The ap value is not a string.</summary>
        WrongType,
    }

    /// <summary>
    /// Reads and parses the ap value of <paramref name="clientStateKey"/>; <paramref name="ap"/> is
    /// null unless the result is <see cref="ApResult.Successful"/>.
    /// </summary>
    public static ApResult ReadAp(RegistryKey clientStateKey, out ApValue? ap)
    {
        ap = null;
        object? value = clientStateKey.GetValue(ApValueName);
        if (value == null)
        {
            return ApResult.NotFound;
        }

        if (value is not string apString)
        {
            return ApResult.WrongType;
        }

        ap = ApValue.Parse(apString);
        return ApResult.Successful;
    }
}
