using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Routes the exceptions nothing else handled to one callback: exceptions unhandled on any thread
/// (which end the process) and exceptions of tasks that nobody observed (which do not).
/// </summary>
public static class UnobservedExceptionHandler
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private static string _appName = "";
    private static Func<Exception, bool>? _ignoreException;
    private static Action<string>? _logMessage;
    private static Action<Exception, bool>? _handleException;
    private static int _subscribed;

    /// <summary>
    /// Sets the callback and, unless <paramref name="handleAlreadySet"/>, subscribes to the
    /// process's unhandled and unobserved exception events (once per process).
    /// </summary>
    /// <param name="appName">Names the program in the messages logged.</param>
    /// <param name="handleAlreadySet">True when an earlier call already subscribed to the events;
    /// only the callbacks are then replaced.</param>
    /// <param name="ignoreException">Returns true for exceptions to drop; null drops none.</param>
    /// <param name="logMessage">Receives a message for each exception; null writes it to the log.</param>
    /// <param name="handleException">Receives each exception and whether the process is ending
    /// because of it.</param>
    public static void Initialize(
        string appName,
        bool handleAlreadySet,
        Func<Exception, bool>? ignoreException,
        Action<string>? logMessage,
        Action<Exception, bool>? handleException)
    {
        _appName = appName ?? "";
        _ignoreException = ignoreException;
        _logMessage = logMessage;
        _handleException = handleException;

        if (handleAlreadySet || Interlocked.Exchange(ref _subscribed, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            HandleException(
                args.ExceptionObject as Exception ?? new Exception($"Non-exception thrown: {args.ExceptionObject}"),
                args.IsTerminating);

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Marked observed so that the runtime never escalates it; the callback decides.
            args.SetObserved();
            foreach (var exception in args.Exception.InnerExceptions)
            {
                HandleException(exception, isTerminating: false);
            }
        };
    }

    /// <summary>
    /// Passes one exception to the callback unless it is ignored. An exception thrown by the
    /// callback is logged and dropped.
    /// </summary>
    internal static void HandleException(Exception exception, bool isTerminating)
    {
        if (_ignoreException?.Invoke(exception) == true)
        {
            return;
        }

        Log($"{_appName}: unhandled exception{(isTerminating ? " (terminating)" : "")}: {exception}");
        try
        {
            _handleException?.Invoke(exception, isTerminating);
        }
        catch (Exception callbackException)
        {
            Log($"{_appName}: error while handling unhandled exception: {callbackException}");
        }

        if (isTerminating)
        {
            // The process ends right after this handler; what was logged must reach the log file.
            Logger.Flush();
        }
    }

    private static void Log(string message)
    {
        if (_logMessage is { } logMessage)
        {
            logMessage(message);
        }
        else
        {
            _log.Error($"{message}");
        }
    }
}
