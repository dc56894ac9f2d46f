/*
 * Watches the emulator state for start and stop transitions and shows a notice for each one. Each
 * notice is tied to a task that finishes once the emulator window is visible, or once the emulator
 * is no longer running. The constructor schedules ObserveEmulatorStateAsync, and every change of
 * the starting/stopping pair picks the launching notice, the stopping notice or both.
 * GetTipMessage builds the notice text: it adds an optional tip, adds an unsupported warning when
 * the hardware looks like a virtual machine, and then substitutes the product name.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.UI;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Resources;
using Logger = Google.Play.Games.Logging.Logger;

namespace Google.Hpe.Service.Dev
{
    /// <summary>
    /// This class is responsible for notifying the user when emulator is starting up/stopping.
    /// </summary>
    public sealed class DevEmulatorTipNotificationsController : ScopeHosted, IDevEmulatorTipNotificationsController
    {
        private readonly IEmulatorModule _emulatorModule;
        private readonly INotificationService _notificationService;

        public DevEmulatorTipNotificationsController(
            IEmulatorModule emulatorModule,
            INotificationService notificationService)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
            _notificationService = Require.NotNull(notificationService);


            // The observation loop runs through WhenActive, so it is tied to this hosted scope's
            // active lifetime rather than started directly from the constructor.
            WhenActive().AsyncCall(ObserveEmulatorStateAsync);
        }


        private async Task ObserveEmulatorStateAsync(CancellationToken cancellationToken)
        {
            // Mapping to a record struct with value equality reduces the full emulator state to
            // just the two flags this loop reacts to.
            var stateChangeEnumerable = _emulatorModule.ObservableEmulatorState.Map(
                s => new EmulatorStartingStoppingState(s.IsStarting(), s.IsStopping()));

            // The two flags are checked independently, so a state that reports both starting and
            // stopping shows both notices in that order.
            await foreach (var (_, (starting, stopping)) in stateChangeEnumerable.AllChangesOfAsync(cancellationToken))
            {
                // Show startup tips on startup StateChange.
                if (starting)
                {
                    ShowLaunchingTips();
                }

                // Show shutdown tips on shutdown StateChange.
                if (stopping)
                {
                    ShowStoppingTips();
                }
            }
        }

        private void ShowLaunchingTips()
        {
            var tipMessage = GetTipMessage(StringResources.DevLaunchingMessage, StringResources.DevLaunchingTip);
            _notificationService.ShowNoticeForTask(tipMessage, WaitForEmulatorStartAsync);
        }

        /// <summary>
        /// The result tells the notification service how the wait ended: true means the emulator
        /// window became visible, and false means either wait was cancelled.
        /// </summary>
        private async Task<bool> WaitForEmulatorStartAsync()
        {
            try
            {
                // We use a WhenActive token here to make sure we stop waiting if the emulator controller goes away.
                var readyScope = await WhenActive(_emulatorModule.Controller).BlockingReturn(c =>
                    c.GetEmulatorReadyScope());

                // Get EmulatorState.Observable and call WaitUntil with a Predicate which requires the emulator
                // window to be visible. Return true/false to indicate if the emulator is shown or the wait is
                // cancelled.
                await WhenActive(readyScope).AsyncCall((_, ct) =>
                    _emulatorModule.ObservableEmulatorState.WaitUntil(s => s.WindowState?.IsVisible() == true, ct));
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either WhenActive wait (the controller or the ready scope
                // going away) is turned into false here rather than escaping to the caller.
                return false;
            }
        }

        private void ShowStoppingTips()
        {
            var tipMessage = GetTipMessage(StringResources.DevStoppingMessage, StringResources.DevStoppingTip);
            // Unlike the launch wait, this one takes no cancellation token and completes only when
            // the state reports not running.
            _notificationService.ShowNoticeForTask(tipMessage, () 
                => _emulatorModule.ObservableEmulatorState.WaitUntil(state => state.IsNotRunning()));
        }

        private static string GetTipMessage(string title, string? tip)
        {
            var builder = new StringBuilder(title);

            // A null or empty tip leaves only the title; for example, title T with tip X gives T,
            // a blank line, then X.
            if (!string.IsNullOrEmpty(tip))
            {
                builder.AppendLine().AppendLine().Append(tip);
            }

            if (IsRunningInVirtualMachine())
            {
                builder.AppendLine().AppendLine().Append(StringResources.DevVMNotSupportedWarning);
            }

            // The placeholder is replaced after all parts are joined, so it is substituted in the
            // title, the tip and the warning alike.
            return builder.ToString().Replace("{PRODUCT_NAME}", StringResources.DeveloperEditionName);
        }

        private static bool IsRunningInVirtualMachine()
        {
            // WMI is queried on every call, and the test is a case-insensitive substring match on
            // manufacturer and model.
            var systemInfo = Retriever.GetComputerSystemEntryFromWmi();
            var manufacturer = systemInfo.Manufacturer.ToLowerInvariant();
            var model = systemInfo.Model.ToLowerInvariant();

            return manufacturer.Contains("vmware") || manufacturer.Contains("virtual")
                || model.Contains("vmware") || model.Contains("virtual");
        }

        private readonly record struct EmulatorStartingStoppingState(bool Starting, bool Stopping);
    }
}
