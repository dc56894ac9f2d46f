namespace Google.Play.Games.Logging;

/// <summary>
/// Writes an exception as its type and message, or with the format "full" as its whole text
/// (inner exceptions and stack traces included).
/// </summary>
internal sealed class ExceptionFormatHandler : LogFormatHandler<Exception>
{
    internal const string FullFormat = "full";

    protected override bool Format(Exception value, string format, LogFormatHandlerOutput output)
    {
        output.Log(format == FullFormat ? value.ToString() : $"{value.GetType().FullName}: {value.Message}");
        return true;
    }
}
