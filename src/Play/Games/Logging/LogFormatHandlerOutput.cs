using System.Text;

namespace Google.Play.Games.Logging;

/// <summary>
/// Collects the text a <see cref="LogFormatHandler"/> writes for one value.
/// </summary>
public sealed class LogFormatHandlerOutput
{
    private readonly StringBuilder _builder = new();
    private readonly Func<object?, string?, string> _formatValue;

    internal LogFormatHandlerOutput(Func<object?, string?, string> formatValue)
    {
        _formatValue = formatValue;
    }

    /// <summary>
    /// Appends the parts, joined the way a logger joins the parts of a line.
    /// </summary>
    public void Log(params LogText[] parts)
    {
        _builder.Append(Logger.JoinParts(parts, _formatValue));
    }

    public override string ToString() => _builder.ToString();
}
