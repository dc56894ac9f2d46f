using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Google.Play.Games.Logging;

/// <summary>
/// Writes tagged log lines to the installed <see cref="ILogWriter"/>s. Until a writer is
/// installed (see <c>LogWriterInstaller</c>), lines go nowhere. A message is given as one or
/// more parts (interpolated strings, strings or <see cref="FormattableString"/>s), joined by a
/// space; interpolated values pass through the logger's and the global
/// <see cref="LogFormatHandler"/>s before their default formatting.
/// </summary>
public sealed class Logger
{
    private static readonly object _staticLock = new();
    private static ILogWriter[] _writers = Array.Empty<ILogWriter>();
    private static LogFormatHandler[] _globalFormatHandlers = Array.Empty<LogFormatHandler>();
    private static bool _standardHandlersAdded;
    private static volatile Severity _minimumOutputLevel = Severity.Debug;

    private readonly object _lock = new();
    private LogFormatHandler[] _formatHandlers = Array.Empty<LogFormatHandler>();

    private Logger(string tag)
    {
        Tag = tag;
    }

    /// <summary>
    /// Lines below this level are dropped.
    /// </summary>
    public static Severity MinimumOutputLevel
    {
        get => _minimumOutputLevel;
        set => _minimumOutputLevel = value;
    }

    /// <summary>
    /// The tag written on each line of this logger.
    /// </summary>
    public string Tag { get; }

    /// <summary>
    /// A logger tagged with the name of the type whose code calls this method (typically from a
    /// static field initializer).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger ForEnclosingType()
    {
        var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
        // Lambdas and async state machines live in compiler-generated nested types; the tag is
        // the type that holds them.
        while (type is { DeclaringType: not null } && type.IsDefined(typeof(CompilerGeneratedAttribute), false))
        {
            type = type.DeclaringType;
        }

        return new Logger(type == null ? "Unknown" : Namer.Name(type));
    }

    /// <summary>
    /// A logger tagged with the name of <typeparamref name="T"/>.
    /// </summary>
    public static Logger For<T>() => new(Namer.Name<T>());

    /// <summary>
    /// A logger with the given tag.
    /// </summary>
    public static Logger ForTag(string tag) => new(tag ?? throw new ArgumentNullException(nameof(tag)));

    /// <summary>
    /// Installs a writer; every later line goes to it as well as to the writers installed before.
    /// </summary>
    public static void AddWriter(ILogWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        lock (_staticLock)
        {
            _writers = _writers.Append(writer).ToArray();
        }
    }

    /// <summary>
    /// Uninstalls a writer added with <see cref="AddWriter"/>.
    /// </summary>
    internal static void RemoveWriter(ILogWriter writer)
    {
        lock (_staticLock)
        {
            _writers = _writers.Where(w => !ReferenceEquals(w, writer)).ToArray();
        }
    }

    /// <summary>
    /// Adds, once, the handlers every logger uses: exceptions as type and message ("full": the
    /// whole exception with its stack trace), and the privacy formats "PII" and "PIIR".
    /// </summary>
    public static void AddStandardGlobalFormatHandlers()
    {
        lock (_staticLock)
        {
            if (_standardHandlersAdded)
            {
                return;
            }

            _standardHandlersAdded = true;
            _globalFormatHandlers = _globalFormatHandlers
                .Append(new ExceptionFormatHandler())
                .Append(new PrivacyFormatHandler())
                .ToArray();
        }
    }

    /// <summary>
    /// Writes out the lines the installed writers still hold.
    /// </summary>
    public static void Flush()
    {
        foreach (var writer in _writers)
        {
            writer.Flush();
        }
    }

    /// <summary>
    /// Adds a handler used, before the global ones, for the values this logger writes.
    /// </summary>
    public Logger WithFormatHandler(LogFormatHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_lock)
        {
            if (!_formatHandlers.Contains(handler))
            {
                _formatHandlers = _formatHandlers.Append(handler).ToArray();
            }
        }

        return this;
    }

    public void Debug(params LogText[] parts) => Log(Severity.Debug, parts);

    public void Info(params LogText[] parts) => Log(Severity.Info, parts);

    public void Warn(params LogText[] parts) => Log(Severity.Warn, parts);

    public void Error(params LogText[] parts) => Log(Severity.Error, parts);

    /// <summary>
    /// Writes the line and flushes the writers, since the process may be about to end.
    /// </summary>
    public void Fatal(params LogText[] parts)
    {
        Log(Severity.Fatal, parts);
        Flush();
    }

    private void Log(Severity severity, LogText[] parts)
    {
        var writers = _writers;
        if (severity < _minimumOutputLevel || writers.Length == 0)
        {
            return;
        }

        var message = JoinParts(parts, FormatValue);
        var line = string.Format(
            CultureInfo.InvariantCulture,
            "{0:yyyy-MM-dd HH:mm:ss.fff} {1,5} {2} {3}: {4}",
            DateTime.Now,
            Environment.CurrentManagedThreadId,
            LevelLetter(severity),
            Tag,
            message);
        foreach (var writer in writers)
        {
            writer.WriteLine(line);
        }
    }

    private static char LevelLetter(Severity severity) => severity switch
    {
        Severity.Debug => 'D',
        Severity.Info => 'I',
        Severity.Warn => 'W',
        Severity.Error => 'E',
        _ => 'F',
    };

    private string FormatValue(object? value, string? format)
    {
        format ??= "";
        if (value != null)
        {
            foreach (var handler in _formatHandlers.Concat(_globalFormatHandlers))
            {
                var output = new LogFormatHandlerOutput(FormatValue);
                if (handler.TryFormat(value, format, output))
                {
                    return output.ToString();
                }
            }
        }

        switch (value)
        {
            case null:
                return "";
            case IFormattable formattable when format.Length > 0:
                try
                {
                    return formattable.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                }
            case IFormattable formattable:
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString() ?? "";
        }
    }

    /// <summary>
    /// Renders the parts and joins them with a space, except where one already ends or the next
    /// already starts with white space.
    /// </summary>
    internal static string JoinParts(LogText[] parts, Func<object?, string?, string> formatValue)
    {
        var builder = new StringBuilder();
        foreach (var part in parts)
        {
            var text = part.Render(formatValue);
            if (builder.Length > 0 && text.Length > 0 &&
                !char.IsWhiteSpace(builder[^1]) && !char.IsWhiteSpace(text[0]))
            {
                builder.Append(' ');
            }

            builder.Append(text);
        }

        return builder.ToString();
    }
}
