namespace Google.Play.Games.Logging;

/// <summary>
/// The level of a log line, from the most detailed to the most severe.
/// </summary>
public enum Severity
{
    Debug,
    Info,
    Warn,
    Error,
    Fatal,
}
