using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Util;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.IO;

/// <summary>
/// File system helper class with standard retry logic.
/// </summary>
public static class FileSystemRetryHelper
{
    /// <summary>
    /// The core method that handles the attempt and retry logic for a specific error.
    /// </summary>
    /// <typeparam name="T">The return type of the operation.</typeparam>
    /// <param name="action">The operation to execute, which takes a CancellationToken.</param>
    /// <param name="retryStrategy">Custom retry logic for the action</param>
    /// <param name="errorCodeToRetry">The specific OS Error Code to retry on.</param>
    /// <param name="cancellationToken">The token to observe for cancellation.</param>
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<CancellationToken, Task<T>> action,
        RetryStrategy retryStrategy,
        int errorCodeToRetry,
        CancellationToken cancellationToken = default)
    {
        // Attempts are counted from 1, so MaxAttempts of 3 means at most three calls and two
        // delays.
        var attempt = 1;

        // If MaxAttempts is zero or negative the action never runs and the
        // InvalidOperationException below is thrown.
        while (attempt <= retryStrategy.MaxAttempts) {
            // Check if the operation has been externally canceled before starting or retrying.
            cancellationToken.ThrowIfCancellationRequested();

            try {
#pragma warning disable CA2016
                // Other exceptions, and Win32Exception with a different NativeErrorCode, propagate
                // at once without retry.
                return await action(cancellationToken);
#pragma warning restore CA2016

            } catch (Win32Exception ex) when (ex.NativeErrorCode == errorCodeToRetry) {
                // This catch block only handles the specific retryable exception.

                // 1. Check if this was the last allowed attempt.
                if (attempt == retryStrategy.MaxAttempts) {
                    // The final attempt rethrows the original exception, keeping its stack trace.
                    _log.Error("Action failed on the final attempt. Rethrowing exception");
                    throw;
                }

                // 2. Calculate delay: The delay is based on the attempt number that just failed.
                var delay = retryStrategy.GetDelayAfterAttempt(attempt);

                // 3. Log Information: Log the retry timing.
                _log.Warn($"Action failed. Retrying in {delay.TotalMilliseconds:F0}ms");

                // 4. Introduce Wait Time: Wait for the delay given by the retry strategy.
                // Passing the cancellationToken ensures the wait is immediately canceled when cancellation is requested.
                await Task.Delay(delay, cancellationToken);
            }
            // Reached only after a retryable failure that was not the last attempt.
            attempt++;
        }

        // Safety fallback: Should be unreachable if MaxAttempts is a positive integer,
        // as the exception is always rethrown or the action is successful inside the loop.
        throw new InvalidOperationException("Retry logic completed without returning or throwing.");
    }

    /// <summary>
    /// The static logger instance for this class.
    /// </summary>
    private static readonly Logger _log = Logger.ForEnclosingType();
}
