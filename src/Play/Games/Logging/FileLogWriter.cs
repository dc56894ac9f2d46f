using System.IO;
using System.Text;

namespace Google.Play.Games.Logging;

/// <summary>
/// Appends log lines to a file. Lines are buffered and written out by <see cref="Flush"/>, which
/// also runs every <see cref="FlushInterval"/>. The file is opened on the first line, shared so
/// that other processes can read it; a failed open or write is reported through
/// <see cref="FileWriteError"/> (the lines concerned are lost) and the next line tries again.
/// </summary>
public sealed class FileLogWriter : ILogWriter, IDisposable
{
    /// <summary>
    /// How often buffered lines are written out without an explicit <see cref="Flush"/>.
    /// </summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);

    private readonly object _lock = new();
    private readonly Timer _flushTimer;
    private StreamWriter? _writer;
    private bool _closed;

    public FileLogWriter(string filePath)
    {
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _flushTimer = new Timer(_ => Flush(), null, FlushInterval, FlushInterval);
    }

    /// <summary>
    /// Raised, outside the writer's lock, when the file can't be opened, written or flushed.
    /// </summary>
    public event EventHandler<FileWriteErrorEventArgs>? FileWriteError;

    public string FilePath { get; }

    public void WriteLine(string line)
    {
        Exception? error = null;
        lock (_lock)
        {
            if (_closed)
            {
                return;
            }

            try
            {
                _writer ??= Open();
                _writer.WriteLine(line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                error = e;
                DropWriter();
            }
        }

        ReportError(error);
    }

    public void Flush()
    {
        Exception? error = null;
        lock (_lock)
        {
            try
            {
                _writer?.Flush();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                error = e;
                DropWriter();
            }
        }

        ReportError(error);
    }

    /// <summary>
    /// Writes out the buffered lines and closes the file; later lines are dropped.
    /// </summary>
    public void Close()
    {
        _flushTimer.Dispose();
        Flush();
        lock (_lock)
        {
            _closed = true;
            DropWriter();
        }
    }

    public void Dispose() => Close();

    private StreamWriter Open()
    {
        var stream = new FileStream(
            FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        return new StreamWriter(stream, new UTF8Encoding(false));
    }

    private void DropWriter()
    {
        try
        {
            _writer?.Dispose();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The buffered lines could not be written; the error was already reported or is
            // reported by the caller.
        }

        _writer = null;
    }

    private void ReportError(Exception? error)
    {
        if (error != null)
        {
            FileWriteError?.Invoke(this, new FileWriteErrorEventArgs(FilePath, error));
        }
    }

    /// <summary>
    /// The file and the error of a failed write.
    /// </summary>
    public sealed class FileWriteErrorEventArgs : EventArgs
    {
        public FileWriteErrorEventArgs(string filePath, Exception exception)
        {
            FilePath = filePath;
            Exception = exception;
        }

        public string FilePath { get; }

        public Exception Exception { get; }
    }
}
