using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Google.Play.Games.Metrics;

/// <summary>
/// Ends the process for an error the program cannot go on after. The error is rethrown, unhandled,
/// on a thread of its own: the process-wide unhandled exception handler (installed by the crash
/// monitor) then records it as a fatal crash, and the runtime terminates the process.
/// </summary>
public static class Fatality
{
    private static int _finishing;

    /// <summary>
    /// Ends the process with <paramref name="exception"/> as its fatal error. Returns the exception
    /// so that callers can write <c>throw Fatality.Finish(e)</c> and the compiler knows control
    /// does not go on. Only the first call starts the termination; later ones just return.
    /// </summary>
    public static Exception Finish(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        if (Interlocked.Exchange(ref _finishing, 1) == 0)
        {
            var dispatchInfo = ExceptionDispatchInfo.Capture(exception);
            var thread = new Thread(() => dispatchInfo.Throw())
            {
                Name = "Fatality",
                IsBackground = false,
            };
            thread.Start();
        }

        return exception;
    }

    /// <summary>Ends the process with a fatal error carrying <paramref name="message"/>.</summary>
    public static Exception Finish(string message)
    {
        return Finish(new InvalidOperationException(message));
    }
}
