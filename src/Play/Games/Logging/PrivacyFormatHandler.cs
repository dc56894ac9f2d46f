using Google.Hpe.Utils.Logging;

namespace Google.Play.Games.Logging;

/// <summary>
/// Handles the privacy format specifiers: "PII" marks a personal value, which is written as it
/// is (the log stays on the machine, and feedback uploads pass the files through their PII
/// redactor); "PIIR" marks a personal value that must not reach the log, which is written as
/// <see cref="RedactedText"/>.
/// </summary>
internal sealed class PrivacyFormatHandler : LogFormatHandler<object>
{
    internal const string RedactedText = "<redacted>";

    /// <summary>
    /// The privacy level a format specifier stands for.
    /// </summary>
    internal static PrivacyLevel LevelOf(string format) => format switch
    {
        "PII" => PrivacyLevel.Pii,
        "PIIR" => PrivacyLevel.PiiRedacted,
        _ => PrivacyLevel.Public,
    };

    protected override bool Format(object value, string format, LogFormatHandlerOutput output)
    {
        switch (LevelOf(format))
        {
            case PrivacyLevel.Pii:
                output.Log(value.ToString());
                return true;
            case PrivacyLevel.PiiRedacted:
                output.Log(RedactedText);
                return true;
            default:
                return false;
        }
    }
}
