/*
 * Declares the self-update controller: an UpdateAvailable event carrying SelfUpdateState, calls to
 * check for and start an update, and pausing of idle update checks tied to a cancellation token.
 * The test variant's overload also returns the task that observes that token.
 */
using Google.Hpe.Service.Runtime;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Google.Hpe.Service.Runtime.RuntimeModuleState.Types;

namespace Google.Hpe.Service.SelfUpdate
{
    public interface ISelfUpdateController
    {
        event EventHandler<SelfUpdateState> UpdateAvailable;
        void CheckForUpdate();
        void StartUpdate();

        bool EnableUpdateAvailableEvents { get; set; }
        void PauseIdleUpdateChecks(CancellationToken ct);
    }

    public interface ISelfUpdateControllerTestInterface : ISelfUpdateController
    {
        void PauseIdleUpdateChecks(CancellationToken ct, out Task cancellationObservingTask);
    }
}
