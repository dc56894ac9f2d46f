namespace Google.Play.Games.Logging;

/// <summary>
/// A destination for formatted log lines, installed with <see cref="Logger.AddWriter"/>.
/// </summary>
public interface ILogWriter
{
    /// <summary>
    /// Takes one formatted line (without a trailing newline). It may be buffered until
    /// <see cref="Flush"/>.
    /// </summary>
    void WriteLine(string line);

    /// <summary>
    /// Writes out every line taken so far.
    /// </summary>
    void Flush();
}
