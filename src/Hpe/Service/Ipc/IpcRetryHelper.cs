using System;
using System.Threading.Tasks;
using Google.Hpe.Service.Util;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// Utility class to consolidate the retry logic for IPC requests.
    /// </summary>
    public static class IpcRetryHelper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Attempts to send a request, retrying a number of times with a delay between attempts until a
        /// failure is no longer detected or the maximum number of attempts has been made.
        /// </summary>
        /// <typeparam name="T">The type of response that will be returned by the request.</typeparam>
        /// <param name="shouldTryToSendRequest">A lambda expression checking if the retry should actually
        /// happen. For example, a caller might set this to always return false when an application is
        /// shutting down, in order to allow termination of the retry loop.</param>
        /// <param name="sendRequest">Asynchronous method to actually send a request that needs to be
        /// retried.</param>
        /// <param name="shouldRetry">Lambda expression that determines when a request should be retried.
        /// Most commonly this is written like <code>attempt => attempt.IsSuccess</code>, but the
        /// request type may make other, more relevant definitions of success or failure necessary.
        /// </param>
        /// <param name="retryStrategy">Specifies the maximum number of attempts as well as the delay
        /// between attempts.</param>
        /// <param name="loggingRequestType">The request type to use for logging purposes.</param>
        public static async Task<T> RetryRequestAsync<T>(Func<bool> shouldTryToSendRequest,
            Func<Task<T>> sendRequest,
            Predicate<T> shouldRetry, RetryStrategy retryStrategy, Type loggingRequestType)
            where T : class
        {
            // Stays null if the first attempt throws an IpcException or the loop is stopped before
            // any send.
            var response = default(T);

            var attempt = 1;
            while (attempt <= retryStrategy.MaxAttempts)
            {
                try
                {
                    // This is checked before every attempt, so a caller can end the loop early.
                    // The last response, or null, is returned.
                    if (!shouldTryToSendRequest())
                    {
                        return response;
                    }

                    response = await sendRequest();

                    // No delay follows the last attempt. With MaxAttempts = 3, the loop sends at
                    // most three times and waits at most twice.
                    if (!shouldRetry(response) || attempt >= retryStrategy.MaxAttempts)
                    {
                        return response;
                    }

                    var delayTime = retryStrategy.GetDelayAfterAttempt(attempt);
                    _log.Info(
                        $"Failed attempt {attempt} sending {loggingRequestType.Name};",
                        $"waiting {delayTime:mm\\:ss} before retrying.");
                    // Delay has no cancellation token, so a pending wait always runs to the end.
                    await Task.Delay(delayTime);
                }
                catch (IpcException ipc)
                {
                    // An IPC failure is retried at once with no delay. If it happens on the last
                    // attempt, the loop ends and returns the previous response.
                    _log.Warn($"IPC error on attempt {attempt} sending {loggingRequestType.Name}: {ipc}");
                }
                catch (Exception ex)
                {
                    _log.Error($"Error on attempt {attempt} sending {loggingRequestType.Name}: {ex}");
                    // Any other exception stops retrying, and null is returned even if an earlier
                    // attempt produced a response.
                    return null;
                }

                attempt++;
            }

            // Reached when every attempt threw an IpcException, or when MaxAttempts is zero or
            // less and nothing is sent.
            _log.Warn($"Unable to send {loggingRequestType.Name} after {retryStrategy.MaxAttempts} attempts.");
            return response;
        }
    }
}
