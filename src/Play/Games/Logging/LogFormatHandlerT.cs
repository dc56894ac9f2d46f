namespace Google.Play.Games.Logging;

/// <summary>
/// A <see cref="LogFormatHandler"/> for values of type <typeparamref name="T"/> (and types
/// derived from it).
/// </summary>
public abstract class LogFormatHandler<T> : LogFormatHandler
{
    /// <summary>
    /// Writes <paramref name="value"/>, given with the format specifier <paramref name="format"/>
    /// ("" when there is none), and returns true; or returns false to leave the value to the next
    /// handler.
    /// </summary>
    protected abstract bool Format(T value, string format, LogFormatHandlerOutput output);

    internal sealed override bool TryFormat(object? value, string format, LogFormatHandlerOutput output) =>
        value is T typed && Format(typed, format, output);
}
