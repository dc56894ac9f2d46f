using System.Text.RegularExpressions;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// Removes personal data from text before it goes into a feedback report: email addresses, the
/// user name in user profile paths (C:\Users\name\..., also with doubled or forward slashes) and
/// the machine's name and id lines of diagnostics reports. Everything else is kept as it is.
/// </summary>
public class PiiRedactor
{
    /// <summary>What stands in place of a removed value.</summary>
    public const string RedactedText = "<redacted>";

    private static readonly Regex EmailRegex = new Regex(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // The profile folder's name is everything up to the next separator; the shared Public and
    // Default profiles are not personal.
    private static readonly Regex UserPathRegex = new Regex(
        @"(?<prefix>\b[A-Za-z]:[\\/]+(?:Users|Documents and Settings)[\\/]+)(?!(?:Public|Default)(?:[\\/]|$))[^\\/\r\n""'<>|:*?]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex MachineLineRegex = new Regex(
        @"^(?<prefix>[ \t]*Machine (?:name|Id)[ \t]*:[ \t]*)[^\r\n]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    // vulkaninfo prints the device's unique ids as "deviceUUID = ..." / "deviceLUID = ...".
    private static readonly Regex VulkanDeviceIdRegex = new Regex(
        @"^(?<prefix>[ \t]*device[UL]UID[ \t]*[=:][ \t]*)[^\r\n]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

    /// <summary>Returns <paramref name="text"/> with its personal data replaced.</summary>
    public string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        text = EmailRegex.Replace(text, RedactedText);
        text = UserPathRegex.Replace(text, "${prefix}" + RedactedText);
        return MachineLineRegex.Replace(text, "${prefix}" + RedactedText);
    }

    /// <summary>
    /// <see cref="Redact"/> for a vulkaninfo report, which also loses the GPU's unique ids.
    /// </summary>
    public string RedactVulkanInfo(string vulkanInfo) =>
        string.IsNullOrEmpty(vulkanInfo)
            ? vulkanInfo
            : VulkanDeviceIdRegex.Replace(Redact(vulkanInfo), "${prefix}" + RedactedText);
}
