using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.KiwiTombstoned;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.GuestEvents
{
    /// <summary>
    /// Turns events of the guest into events of the service: a crash (tombstone) of a process of a
    /// game that has an app session not yet stopped is raised as <see cref="AppCrashed"/>. Crashes of
    /// other guest processes are only logged.
    /// </summary>
    public sealed class GuestEventsModule : Module<EmulatorCompatible>, IGuestEventsModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
        private readonly IAppSessionModule _appSessionModule;

        public GuestEventsModule(IKiwiEmulatorModule kiwiEmulatorModule, IAppSessionModule appSessionModule)
        {
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            _appSessionModule = Require.NotNull(appSessionModule);

            // Subscribed while this module is active, which the emulator's runs fall within.
            WhenActive().AsyncCall(ObserveTombstonesAsync);
        }

        /// <inheritdoc />
        public event EventHandler<IGuestEventsModule.AppCrashedArgs>? AppCrashed;

        private async Task ObserveTombstonesAsync(CancellationToken ct)
        {
            _kiwiEmulatorModule.TombstoneReceived += OnTombstoneReceived;
            try
            {
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _kiwiEmulatorModule.TombstoneReceived -= OnTombstoneReceived;
            }
        }

        private void OnTombstoneReceived(object? sender, TombstoneReceivedEventArgs args)
        {
            var processName = args.GuestTombstoneEvent?.ProcessName ?? "";
            var packageName = PackageOfProcess(processName);
            var sessions = _appSessionModule.ObservableAppSessionModuleState.GetCurrentState().AppSessionStates.Values;
            if (packageName.Length == 0 ||
                !sessions.Any(s => s.PackageName == packageName &&
                                   s.StatusCase != AppSessionState.StatusOneofCase.Stopped))
            {
                _log.Info($"Guest process {processName} crashed; no game session of it");
                return;
            }

            _log.Warn($"Game {packageName} crashed in the guest (process {processName})");
            AppCrashed?.Invoke(this, new IGuestEventsModule.AppCrashedArgs(packageName));
        }

        /// <summary>
        /// The package of an app process: its name up to the first ':'.
        /// </summary>
        internal static string PackageOfProcess(string processName)
        {
            var colon = processName.IndexOf(':');
            return colon < 0 ? processName : processName[..colon];
        }
    }
}
