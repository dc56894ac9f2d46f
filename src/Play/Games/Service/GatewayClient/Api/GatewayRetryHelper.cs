using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Grpc.Core;

namespace Google.Play.Games.Service.GatewayClient.Api
{
    /// <summary>
    /// Retries a gateway call that fails with one retryable gRPC status code.
    /// </summary>
    public static class GatewayRetryHelper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Runs <paramref name="action"/> until it completes, at most
        /// <see cref="RetryStrategy.MaxAttempts"/> times, waiting the strategy's delay between
        /// attempts. Only an <see cref="RpcException"/> with <paramref name="retryableStatusCode"/>
        /// is retried; any other exception, and the retryable one on the last attempt, reaches the
        /// caller. Cancellation stops the waits and is thrown.
        /// </summary>
        public static async Task ExecuteWithRetryAsync(
            Func<CancellationToken, Task> action,
            RetryStrategy retryStrategy,
            StatusCode retryableStatusCode,
            IDelayerLite delayer,
            CancellationToken cancellationToken = default)
        {
            for (var attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await action(cancellationToken);
                    return;
                }
                catch (RpcException e) when (e.StatusCode == retryableStatusCode && attempt < retryStrategy.MaxAttempts)
                {
                    var delay = retryStrategy.GetDelayAfterAttempt(attempt);
                    _log.Warn($"Gateway call failed with {e.StatusCode} on attempt {attempt}; retrying in {delay}.");
                    await delayer.Delay(delay, cancellationToken);
                }
            }
        }
    }
}
