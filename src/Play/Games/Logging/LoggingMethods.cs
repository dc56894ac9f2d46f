namespace Google.Play.Games.Logging;

/// <summary>
/// Static logging helpers, imported with <c>using static</c>. No caller takes a member from it
/// yet, so it holds none.
/// </summary>
public static class LoggingMethods
{
}
