using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;
using System;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Class wrapping the retry logic for library game installations
    /// </summary>
    internal class LibraryAppInstallRetrier : IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public enum RetryStatus
        {
            Never, // Used when the reason should not trigger a retry at all
            ExhaustedRetry, // Used when we have already retried the max number of times
            CanRetry, // Used when we can attempt a retry
            DelayRetry, // Used when we should delay a retry
        }
        
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private string _guid;
        private readonly string _packageName;

        /// <summary>
        /// This counter is shared by all failure reasons. Timeouts and other failures together
        /// consume the same budget until ClearInstallRetryCount resets it.
        /// </summary>
        private AtomicInteger _currentNumInstallRetries;
        /// <summary>
        /// The maximum number of retries is updated on flag refresh. A lower value takes effect on
        /// the next failure, even when the counter is already above it.
        /// </summary>
        private int _maxNumRetries;

        /// <summary>
        /// Timeouts get at most one retry whatever the flag says. Because the counter is shared, a
        /// timeout after any earlier retry is already exhausted.
        /// </summary>
        private const int MaxTimeoutNumRetries = 1;

        public LibraryAppInstallRetrier(string guid, string packageName, IPhenotypeFlagsController phenotypeFlagsController)
        {
            _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
            // Unlike the attributes manager, this reads flags without null checks, so the flags
            // and the app library feature must be present at construction.
            _maxNumRetries = _phenotypeFlagsController.Flags.AppLibraryFeature.MaxGameInstallRetries;

            // The subscription holds this object from the flags controller, so Dispose must be
            // called to detach it.
            _phenotypeFlagsController.OnFlagsRefreshed += UpdatePhenotypeFlags;

            _guid = guid;
            _packageName = packageName;
        }

        public void Dispose()
        {
            _phenotypeFlagsController.OnFlagsRefreshed -= UpdatePhenotypeFlags;
        }

        /// <summary>
        /// Gets what the retry behavior should be given a failure reason during installation.
        /// </summary>
        internal RetryStatus GetRetryStatusForFailureReason(FailureReasonWrapper.Types.FailureReason reason)
        {
            switch (reason)
            {
                // No reason to retry at all when the system is not supported or the package cannot be found
                case FailureReasonWrapper.Types.FailureReason.SystemNotSupported:
                case FailureReasonWrapper.Types.FailureReason.PackageNotFound:
                    // These reasons return before any count, so they never use up the retry
                    // budget.
                    return RetryStatus.Never;

                // Retryable when there was a failure to download with sufficient disk space.
                // This failure can happen multiple times successively, e.g. flaky network.
                // Allowing more than 1 tries.
                case FailureReasonWrapper.Types.FailureReason.FailedToDownloadWithSufficientDisk:
                    // Every status check increments the counter before deciding, including checks
                    // that end in ExhaustedRetry. For example, with a maximum of 3, calls 1 to 3
                    // allow a retry and call 4 is exhausted.
                    return GetRetryStatusWithMaxedOutCheck(_maxNumRetries, RetryStatus.CanRetry);

                // Retryable but with a long delay due to download URL expiring.
                // This error is more likely to occur with flaky network, and probably can not retry right away.
                case FailureReasonWrapper.Types.FailureReason.DownloadUrlExpired:
                case FailureReasonWrapper.Types.FailureReason.DownloadUrlPermanentlyExpired:
                    // Both expiry reasons get a delayed retry and share the flag-driven limit.
                    return GetRetryStatusWithMaxedOutCheck(_maxNumRetries, RetryStatus.DelayRetry);

                // Connection timeout with un-specific reasons
                case FailureReasonWrapper.Types.FailureReason.Timeout:
                    return GetRetryStatusWithMaxedOutCheck(MaxTimeoutNumRetries, RetryStatus.CanRetry);

                // If we failed because API calls are disabled, retry:
                //   * Immediately: if the phenotype key is configured to 0, or
                //   * After the phenotype key-configured delay: if the key is greater than 0.
                case FailureReasonWrapper.Types.FailureReason.ApiDisabled:
                    // The delay flag is read at failure time, so a refresh takes effect
                    // immediately. A value of 0 or less means retry at once.
                    return GetRetryStatusWithMaxedOutCheck(_maxNumRetries, (_phenotypeFlagsController.Flags.AppLibraryFeature.ApiDisabledFailureDelayMs > 0)
                        ? RetryStatus.DelayRetry
                        : RetryStatus.CanRetry);

                // All others, including:
                //   * GameLauncherFolderNotFound
                //   * GameLauncherFolderDoesNotContainLauncher
                //   * InstallerAlreadyRunning
                //   * (etc)
                default:
                    return GetRetryStatusWithMaxedOutCheck(_maxNumRetries);
            }
        }

        private RetryStatus GetRetryStatusWithMaxedOutCheck(int maxRetries, RetryStatus retryTypeIfAllowed = RetryStatus.CanRetry)
        {
            // The helper returns true while retries remain, despite its name. Here false means the
            // limit was passed.
            if (!IncrementAndCheckIfMaxedOut(maxRetries))
            {
                return RetryStatus.ExhaustedRetry;
            }

            return retryTypeIfAllowed;
        }

        /// <summary>
        /// Resets the guid used for tracing purposes to guarantee unique guid for each retry attempt.
        /// </summary>
        internal void ResetGuid(string guid)
        {
            _guid = guid;
        }

        /// <summary>
        /// Clears the current install retry count back to zero.
        /// </summary>
        internal void ClearInstallRetryCount()
        {
            // The counter is read and zeroed in one step, so the number of cleared attempts is
            // exact even when failures race with the reset.
            int cleared = _currentNumInstallRetries.GetAndSet(0);
            if (cleared > 0)
            {
                TraceWithPrefixAndGuid($"install retries cleared after {cleared} attempts.");
            }
        }

        /// <summary>
        /// Increments the _currentNumInstallRetries (which is intended to be atomic in the event of this object being used in more than one thread).
        /// Then, it returns true if that number is less than or equal to some given maxNum.
        /// If it's greater than maxNum, we've exhausted our attempts, and returns false.
        /// </summary>
        private bool IncrementAndCheckIfMaxedOut(int maxNum)
        {
            int numRetriesAttempted = _currentNumInstallRetries.IncrementAndGet();
            // The comparison is inclusive, so a maximum of 0 rejects the very first attempt.
            if (numRetriesAttempted <= maxNum)
            {
                TraceWithPrefixAndGuid($"retry attempt#{numRetriesAttempted} allowed (max {maxNum} retries).");
                return true;
            }
            else
            {
                TraceWithPrefixAndGuid($"cannot retry, attempt#{numRetriesAttempted} exceed the max {maxNum} number of retries.");
                return false;
            }
        }

        /// <summary>
        /// When the flags are refreshed, the max number of retries can go up or down based on phenotype changes.
        /// </summary>
        private void UpdatePhenotypeFlags(object sender, EventArgs e)
        {
            _maxNumRetries = _phenotypeFlagsController.Flags.AppLibraryFeature.MaxGameInstallRetries;
        }

        /// <summary>
        /// Prefixes the guid onto a log event for easier log filtering.
        /// </summary>
        private void TraceWithPrefixAndGuid(string message)
        {
            _log.Info($"LibaryAppInstallRetrier({_packageName}|{_guid}): {message}");
        }
    }
}
