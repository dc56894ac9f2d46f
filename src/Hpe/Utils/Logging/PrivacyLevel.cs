namespace Google.Hpe.Utils.Logging;

/// <summary>
/// How personal a logged value is, as marked by its format specifier in a log message: none,
/// "PII" or "PIIR".
/// </summary>
public enum PrivacyLevel
{
    /// <summary>Not personal; written as it is.</summary>
    Public,

    /// <summary>Personal ("PII"); written to the local log, redacted when logs are collected.</summary>
    Pii,

    /// <summary>Personal and never written ("PIIR"); the log shows a placeholder instead.</summary>
    PiiRedacted,
}
