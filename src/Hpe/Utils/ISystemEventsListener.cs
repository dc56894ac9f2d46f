using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Machine-wide events the service reacts to: sleep and wake, session lock and unlock, and
    /// network availability.
    /// </summary>
    public interface ISystemEventsListener
    {
        /// <summary>
        /// Raised when the machine suspends or resumes.
        /// </summary>
        event Action<SuspendResumeEvent> SuspendResumeObserved;

        /// <summary>
        /// Raised when the user's session is locked or unlocked.
        /// </summary>
        event Action<LockUnlockScreenEvent> LockUnlockScreenObserved;

        /// <summary>
        /// Whether any network connection is up now.
        /// </summary>
        bool IsNetworkAvailable();

        /// <summary>
        /// Completes once a network connection is up, at once if one is up already.
        /// </summary>
        Task WaitForNetworkAvailableAsync(CancellationToken cancellationToken);
    }
}
