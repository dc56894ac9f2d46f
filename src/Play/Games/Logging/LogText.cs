using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging;

/// <summary>
/// One piece of a log message: an interpolated string whose values keep their format specifiers
/// until the line is written, a plain string, or a <see cref="FormattableString"/>. The values
/// are turned into text only when the line passes the level check.
/// </summary>
[InterpolatedStringHandler]
public struct LogText
{
    private readonly string? _text;
    private readonly FormattableString? _formattable;
    private List<(object? Value, string? Format, int Alignment, bool IsLiteral)>? _parts;

    public LogText(int literalLength, int formattedCount)
    {
        _text = null;
        _formattable = null;
        _parts = new(formattedCount * 2 + 1);
    }

    private LogText(string? text, FormattableString? formattable)
    {
        _text = text;
        _formattable = formattable;
        _parts = null;
    }

    public static implicit operator LogText(string? text) => new(text ?? "", null);

    public static implicit operator LogText(FormattableString? formattable) =>
        formattable == null ? new LogText("", null) : new LogText(null, formattable);

    public void AppendLiteral(string literal) => _parts!.Add((literal, null, 0, true));

    public void AppendFormatted<T>(T value) => _parts!.Add((value, null, 0, false));

    public void AppendFormatted<T>(T value, string? format) => _parts!.Add((value, format, 0, false));

    public void AppendFormatted<T>(T value, int alignment) => _parts!.Add((value, null, alignment, false));

    public void AppendFormatted<T>(T value, int alignment, string? format) =>
        _parts!.Add((value, format, alignment, false));

    /// <summary>
    /// Renders the text, passing every interpolated value and its format to
    /// <paramref name="formatValue"/>.
    /// </summary>
    internal string Render(Func<object?, string?, string> formatValue)
    {
        if (_text != null)
        {
            return _text;
        }

        if (_formattable != null)
        {
            return _formattable.ToString(new ValueFormatProvider(formatValue));
        }

        if (_parts == null)
        {
            return "";
        }

        var builder = new System.Text.StringBuilder();
        foreach (var (value, format, alignment, isLiteral) in _parts)
        {
            if (isLiteral)
            {
                builder.Append((string?)value);
                continue;
            }

            var text = formatValue(value, format);
            builder.Append(alignment < 0 ? text.PadRight(-alignment) : text.PadLeft(alignment));
        }

        return builder.ToString();
    }

    private sealed class ValueFormatProvider : IFormatProvider, ICustomFormatter
    {
        private readonly Func<object?, string?, string> _formatValue;

        public ValueFormatProvider(Func<object?, string?, string> formatValue)
        {
            _formatValue = formatValue;
        }

        public object? GetFormat(Type? formatType) => formatType == typeof(ICustomFormatter) ? this : null;

        public string Format(string? format, object? arg, IFormatProvider? formatProvider) =>
            _formatValue(arg, format);
    }
}
