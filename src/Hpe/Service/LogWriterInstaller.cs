using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service {
  /// <summary>
  /// The LogWriterInstaller is responsible for creating the log file writer and
  /// installing it into the logging system.
  /// </summary>
  public static class LogWriterInstaller {
    private static Google.Hpe.Utils.AtomicReference<Google.Play.Games.Logging.FileLogWriter> _fileLogWriter;

    /// <summary>
    /// Notifies of an error having occurred while writing to the log file.
    /// </summary>
    public static event EventHandler<FileLogWriter.FileWriteErrorEventArgs> LogFileWriteError;

    /// <summary>
    /// Initializes the logging system to write log files.
    /// </summary>
    public static void InstallLogWriter(ILogDirectory logDirectory) {
      // Once a writer is installed, later calls return here and add no second writer or trace
      // listener.
      if (_fileLogWriter.Value != null)
        return;
      string logFileName = Settings.Default.LogFileName;
      // A missing or empty file name setting turns file logging off.
      if (string.IsNullOrEmpty(logFileName))
        return;
      string logFilePath = logDirectory.GetLogFilePath(logFileName);
      LogUtil.BackUpLogFileIfLarge(logFilePath);
      FileLogWriter fileLogWriter = new FileLogWriter(logFilePath);
      // The compare-and-set covers a concurrent call that installed a writer after the check
      // above. The losing call closes its own writer, so only the installed one stays open.
      if (!_fileLogWriter.CompareAndSet(null, fileLogWriter)) {
        fileLogWriter.Close();
      } else {
        // Only the winning call attaches the handler, writer and trace listener, so each is added
        // once.
        fileLogWriter.FileWriteError += OnLogFileWriteError;
        Logger.AddWriter(fileLogWriter);
        Logger.AddStandardGlobalFormatHandlers();
        Trace.Listeners.Add(new LogAppenderTraceListener());
      }
    }

    private static void OnLogFileWriteError(object sender, FileLogWriter.FileWriteErrorEventArgs e) {
      // The local copy keeps an unsubscribe between the null check and the call from causing a
      // null invocation.
      EventHandler<FileLogWriter.FileWriteErrorEventArgs> logFileWriteError = LogWriterInstaller.LogFileWriteError;
      if (logFileWriteError == null)
        return;
      logFileWriteError(sender, e);
    }

    private class LogAppenderTraceListener : TraceListener {
      private static readonly Logger _log = Logger.ForTag("Trace");

      public override void Write(string message) {
        _log.Info(FormattableStringFactory.Create("{0}", new object[] { message }));
      }

      public override void WriteLine(string message) {
        _log.Info(FormattableStringFactory.Create("{0}", new object[] { message }));
      }
    }
  }
}
