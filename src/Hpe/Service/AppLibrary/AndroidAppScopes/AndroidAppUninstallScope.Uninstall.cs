using System;
using System.Threading.Tasks;

using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.Emulator;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes
{
    public partial class AndroidAppUninstallScope
    {
        /// <summary>
        /// Starts the uninstall this scope was made for: reports and logs the attempt, moves the
        /// status to Uninstalling, follows the package's uninstall session from then on, and sends
        /// the request to the Android user once it is ready. Returns whether the emulator took the
        /// request. A request it refused is logged as a failure (with the error dialog) and control
        /// goes back to the parent; a scope invalidated before sending (the emulator stopped, which
        /// the parent handles) returns false.
        /// </summary>
        public async Task<bool> UninstallAsync()
        {
            UserInitiatedUninstall uninstall = _uninstallObservable.GetCurrentState();
            ReportUninstallAttempt();
            LogUninstallAttempt();
            UpdateStatusAndNotify(UserInitiatedUninstall.Types.Status.Uninstalling);
            _ = ObserveAndroidUserStateAsync();

            bool requestSent;
            try
            {
                requestSent = await WhenActive(_androidUserController.EnsureAndroidUserReady())
                    .AsyncReturn((androidUserReadyController, ct) =>
                        androidUserReadyController.UninstallAsync(uninstall.Request));
            }
            catch (ScopeInvalidatedException)
            {
                TraceWithPrefix("uninstall request not sent: scope invalidated");
                return false;
            }
            catch (Exception e)
            {
                _log.Error($"Unexpected exception sending uninstall request for {PackageName}: {e}");
                ProcessUnknownFailure();
                ReturnControlToParent(ReturnReason.ExceptionOccurred);
                return false;
            }

            if (!requestSent)
            {
                TraceWithPrefix("uninstall request was not accepted");
                ProcessUninstallRequestFailure(new EmulatorRequestResult
                {
                    Failure = new EmulatorRequestResult.Types.Failure
                    {
                        Reason = EmulatorRequestResult.Types.Failure.Types.Reason.Unknown
                    }
                });
                ReturnControlToParent(ReturnReason.UninstallRequestNotSent);
            }

            return requestSent;
        }
    }
}
