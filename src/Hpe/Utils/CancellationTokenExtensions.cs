using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Helpers for cancellation tokens.
    /// </summary>
    public static class CancellationTokenExtensions
    {
        /// <summary>
        /// A new source that is cancelled when <paramref name="token"/> is, and can also be cancelled
        /// on its own without touching the token's source. The caller disposes it.
        /// </summary>
        public static CancellationTokenSource CreateLinkedCancellationTokenSource(this CancellationToken token) =>
            CancellationTokenSource.CreateLinkedTokenSource(token);
    }
}
