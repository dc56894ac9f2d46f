namespace Google.Play.Games.Logging;

/// <summary>
/// Writes a logged value in its own way. Handlers are tried in order for every interpolated
/// value of a line; the first one that returns true writes the value.
/// </summary>
public abstract class LogFormatHandler
{
    /// <summary>
    /// Writes <paramref name="value"/> to <paramref name="output"/> and returns true, or returns
    /// false (writing nothing) when this handler does not handle the value or its format.
    /// </summary>
    internal abstract bool TryFormat(object? value, string format, LogFormatHandlerOutput output);
}
