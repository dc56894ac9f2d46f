/*
 * Keeps an observable emulator window state, seeded as Visible and Windowed, and refreshes it from
 * every KiwiVmCommState change the comm unit publishes. Both the observer loop and the window
 * controller are started through WhenActive, so they are tied to the unit's active scope. The
 * controller is provided only after the VM reports its window as ready. The unit itself never
 * writes a window field of its own choosing once the VM reports one; it only copies what the VM
 * sends.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Ipc;

namespace Google.Hpe.Service.KiwiEmulator.Window
{
    public class EmulatorWindowUnit : ScopeHosted, IEmulatorWindowUnit
    {
        private readonly IKiwiVmCommUnit _kiwiVmCommUnit;

        public EmulatorWindowUnit(IKiwiVmCommUnit kiwiVmCommUnit)
        {
            _kiwiVmCommUnit = Require.NotNull(kiwiVmCommUnit);

            // This default stays in place until the first KiwiVmState that carries a WindowState
            // arrives.
            MutableEmulatorWindowState = new MutableProtoObservable<EmulatorWindowState>(
                new EmulatorWindowState
                {
                    Window = new WindowState
                    {
                        Visibility = WindowState.Types.Visibility.Visible,
                        Mode = WindowState.Types.Mode.Windowed
                    }
                });

            // Runs ObserveKiwiVmCommStatesAsync under WhenActive; the token it receives is the one
            // that ends the await foreach over comm state changes.
            WhenActive().AsyncCall(ObserveKiwiVmCommStatesAsync);

            // The wait treats a missing KiwiVmState as not ready, so no EmulatorWindowController
            // exists, and no show or hide request can be sent, until the VM state reports
            // IsWindowReady.
            Controller = WhenActive()
                .After(async token =>
                {
                    await kiwiVmCommUnit.ObservableKiwiVmCommState.WaitUntil(state => state.KiwiVmState?.IsWindowReady() ?? false,
                        token);
                })
                .BlockingProvide<IEmulatorWindowController>(() => new EmulatorWindowController(_kiwiVmCommUnit));
        }

        public IStateObservable<EmulatorWindowState> ObservableEmulatorWindowState =>
            MutableEmulatorWindowState.AsStateObservable;

        /// <summary>
        /// Internal writable state; outside callers get only the read-only
        /// ObservableEmulatorWindowState view.
        /// </summary>
        internal MutableProtoObservable<EmulatorWindowState> MutableEmulatorWindowState { get; }

        public Scoped<IEmulatorWindowController> Controller { get; }

        private async Task ObserveKiwiVmCommStatesAsync(CancellationToken cancellationToken)
        {
            await foreach (var kiwiVmCommState in _kiwiVmCommUnit.ObservableKiwiVmCommState.AllChangesAsync(
                               cancellationToken))
            {
                // Changes are applied one at a time, in the order AllChangesAsync yields them.
                ObserveKiwiVmCommState(kiwiVmCommState);
            }
        }

        private void ObserveKiwiVmCommState(KiwiVmCommState kiwiVmCommState)
        {
            // We always override the observed emulator window state with the one sent from Crosvm whenever Crosvm
            // provides one. This is because the Crosvm Window State should remain authoritative throughout the life
            // of the emulator. The state defaults to ShowBorders mode, Visible, but it may become ShowBorders,
            // Hidden, if Crosvm told it to hide the window, but the client has yet to complete invoking.
            MutableEmulatorWindowState.Mutate(state =>
            {
                // Stays false unless one of the five fields below changes, so a comm update that
                // touches none of them, such as an audio-only update, produces no window state
                // change.
                var mutated = false;

                // Update the latest observed state from crosvm
                var windowState = kiwiVmCommState.KiwiVmState?.WindowState;
                // Each of the five fields follows the same rule: a field that is null or absent in
                // the VM state keeps its previous value rather than being cleared. For example, a
                // KiwiVmState carrying only a new SidebarState copies just that field and returns
                // true.
                if (windowState != null && !windowState.Equals(state.Window))
                {
                    state.Window = windowState;
                    mutated = true;
                }

                var initGuestDisplaySize = kiwiVmCommState.KiwiVmState?.InitialGuestDisplaySize;
                if (initGuestDisplaySize != null && !initGuestDisplaySize.Equals(state.InitGuestDisplaySize))
                {
                    state.InitGuestDisplaySize = initGuestDisplaySize;
                    mutated = true;
                }

                var recommendedGuestDisplayDensity = kiwiVmCommState.KiwiVmState?.RecommendedGuestDisplayDensity;
                if (recommendedGuestDisplayDensity != null &&
                    !recommendedGuestDisplayDensity.Equals(state.RecommendedGuestDisplayDensity))
                {
                    state.RecommendedGuestDisplayDensity = recommendedGuestDisplayDensity;
                    mutated = true;
                }

                // Update last window event state
                var reportWindowEvent = kiwiVmCommState.KiwiVmState?.LastWindowEvent;
                if (reportWindowEvent != null && !reportWindowEvent.Equals(state.LastWindowEvent))
                {
                    state.LastWindowEvent = reportWindowEvent;
                    mutated = true;
                }

                // Update the sidebar state to have matched with guest states
                var sidebarState = kiwiVmCommState.KiwiVmState?.SidebarState;
                if (sidebarState != null && !sidebarState.Equals(state.SidebarState))
                {
                    state.SidebarState = sidebarState;
                    mutated = true;
                }

                return mutated;
            });
        }
    }
}
