using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using System;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Emulator.API;
using ISecurityScanModule = Google.Hpe.Service.Security.ISecurityScanModule;

namespace Google.Hpe.Service.Security
{
    /// <inheritdoc cref="ISecurityScanModule"/>
    public class SecurityScanModule : Module<BssStages.Visible>, ISecurityScanModuleTestInterface
    {
        private static readonly Logger _log =
            Logger.ForEnclosingType();
        
        /// <summary>
        /// Min delay between requesting Play Protect scans.
        /// </summary>
        /// <remarks>
        /// This exists in case the security scan config flag is
        /// updated in the service. As we don't track the last time
        /// a scan was requested by the user, we make sure we wait
        /// at least this long between scans.
        /// </remarks>
        private TimeSpan _minScanDelay = TimeSpan.FromDays(6);
        
        /// <summary>
        /// Reads the current time for both the first-seen deadline and the post-scan deadline, so
        /// both share one time base.
        /// </summary>
        private readonly IClock _clock;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IResolvable<IKiwiEmulatorModule> _kiwiEmulatorModule;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly IRecorderLogger _recorderLogger;

        private readonly MutableObservable<bool> _shouldRunPlayProtectScan =
            new(/*initial*/ false);

        /// <summary>
        /// Injects a new <see cref="SecurityScanModule"/>.
        /// </summary>
        public SecurityScanModule(
            IPhenotypeModule phenotypeModule,
            IResolvable<IKiwiEmulatorModule> kiwiEmulatorModule,
            IRecorderModule recorderModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IClock clock)
        {
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            
            _clock = Require.NotNull(clock);
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            
            // Each implementation outside the DI setup should "kick off" any async
            // handling in main impl method. This also aligns with most other Hpe modules.
            WaitToOperateAsync();
        }

        /// <summary>
        /// Tracks the client's lifecycle.
        /// </summary>
        public void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage)
        {
            // Run Play Protect scan when the client is visible (vs. in the foreground or background).
            _shouldRunPlayProtectScan.Commit(
                lifecycleStage == RuntimeModuleState.Types.LifecycleStage.Visible);
        }

        Task ISecurityScanModuleTestInterface.HandleLifecycleStageAsync(RuntimeModuleState.Types.LifecycleStage lifecycleStage)
        {
            HandleLifecycleStage(lifecycleStage);
            return _shouldRunPlayProtectScan.ForTests.WaitUntilIdleAsync();
        }

        private async Task WaitToOperateAsync()
        {
            // The emulator module resolves asynchronously, so the scan loop cannot start until it
            // is available.
            var kiwiEmulatorModule = await ResolveAsync(_kiwiEmulatorModule);
            // Scans run only while both the flags controller and the emulator controller are
            // active, and the cancellation token ends the loop when either stops.
            await WhenActive(
                    _phenotypeModule.FlagsController,
                    kiwiEmulatorModule.Controller)
                .AsyncCall((flagsController, ct) =>
                    RunPlayProtectScansWhenNeededAsync(flagsController, kiwiEmulatorModule, ct));
        }

        private async Task RunPlayProtectScansWhenNeededAsync(
            IPhenotypeFlagsController phenotypeFlagsController,
            IKiwiEmulatorModule kiwiEmulatorModule,
            System.Threading.CancellationToken ct)
        {
            // Every change of the visibility flag is observed, so becoming visible again after
            // being hidden re-checks the deadline.
            await foreach (
                var value in _shouldRunPlayProtectScan.AllChangesAsync(ct))
            {
                if (value)
                {
                    RunPlayProtectScanIfNeeded(phenotypeFlagsController, kiwiEmulatorModule);
                }
            }
        }

        private void RunPlayProtectScanIfNeeded(
            IPhenotypeFlagsController phenotypeFlagsController,
            IKiwiEmulatorModule kiwiEmulatorModule)
        {
            // A missing feature block is treated the same as a disabled scan.
            var securityScanFeature = phenotypeFlagsController.Flags.SecurityScanFeature;
            if (securityScanFeature is null || !securityScanFeature.EnablePlayProtectScan)
            {
                return;
            }

            if (securityScanFeature.HasMinPlayProtectScanDelayInDays)
            {
                // A flag value replaces the six-day default for every later deadline, including
                // the first-seen one just below.
                _minScanDelay = TimeSpan.FromDays(securityScanFeature.MinPlayProtectScanDelayInDays);
            }

            // Only run a scan if we're sure the config flag had
            // been known for at least the min scan delay. If it's the
            // first time the client has seen this flag, we wait for
            // that delay. This makes sure a Play Protect scan
            // isn't triggered just because the config flag changed
            // without a PC restart.
            if (_runtimeSettingsModule.EarliestSecurityScanTimestampMs == null)
            {
                // Sets the first deadline to now plus the delay without scanning, so with the
                // default delay the first scan can come six days after the flag is first seen.
                _runtimeSettingsModule.EarliestSecurityScanTimestampMs =
                    (_clock.UtcNow + _minScanDelay).ToUnixTimeMilliseconds();
                return;
            }

            // A scan is allowed only once the stored deadline is at or before now; a later
            // deadline skips this visible transition.
            if (_runtimeSettingsModule.EarliestSecurityScanTimestampMs.GetValueOrDefault() >
                _clock.UtcNow.ToUnixTimeMilliseconds())
            {
                return;
            }
            
            try
            {
                // The returned task is not awaited, so only synchronous throws reach the catch; an
                // asynchronous failure still counts as sent.
                kiwiEmulatorModule.RequestController.SendPlayProtectScanRequestAsync();
            }
            catch
            {
                _log.Warn($"Unable to request Play Protect Verifier scan.");
                // On failure the deadline is left unchanged, so the next visible transition tries
                // again.
                return;
            }

            _recorderLogger.LogInstantEvent(BattlestarEventCode.PlayProtectScanRequestSent);
            
            // Moves the deadline forward only after a request was sent, so at most one scan is
            // requested per delay interval.
            _runtimeSettingsModule.EarliestSecurityScanTimestampMs =
                (_clock.UtcNow + _minScanDelay).ToUnixTimeMilliseconds();
        }
    }
}
