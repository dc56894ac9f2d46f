/*
 * Keeps the emulator's guest refresh rate matched to the frame-rate cap wanted by running app
 * sessions. When both the feature-flag controller and the emulator controller are active, the
 * scope built in the constructor runs MonitorRefreshRatesAsync. If the overlay FPS cap flag is on,
 * that method combines app-session, user-settings and emulator state into UpstreamStates. For each
 * state it receives, it asks the emulator for a vsync period matching the target rate. The target
 * is the highest cap among running sessions, or the machine-tier default when none run. The test
 * interface waits for the scope to activate and then for the combined stream to go idle.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Emulator;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Protobuf.Collections;

namespace Google.Hpe.Service.Util;

public sealed class RefreshRateMonitorModule : Module<EmulatorCompatible>, IRefreshRateMonitorModuleTestInterface
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IEmulatorModule _emulatorModule;
    private readonly IAppSessionModule _appSessionModule;
    private readonly IHardwareCompatibilityLib _hardwareCompatibilityLib;
    private readonly IUserSettingsModule _userSettingsModule;
    private readonly ISystemCompatibilityModule _systemCompatibilityModule;

    /// <summary>
    /// Assigned only inside MonitorRefreshRatesAsync after the feature flag check passes, so it
    /// holds null until then despite the null-forgiving initializer.
    /// </summary>
    private IAsyncObservable<UpstreamStates> _upstreamStatesObservable = null!;
    private readonly Scope _monitorScope;

    [SuppressMessage("ReSharper", "ConvertToPrimaryConstructor")]
    public RefreshRateMonitorModule(
        IEmulatorModule emulatorModule,
        IAppSessionModule appSessionModule,
        IHardwareCompatibilityLib hardwareCompatibilityLib,
        IPhenotypeModule phenotypeModule,
        IUserSettingsModule userSettingsModuleRef,
        ISystemCompatibilityModule systemCompatibilityModuleRef)
    {
        _emulatorModule = Require.NotNull(emulatorModule);
        _appSessionModule = Require.NotNull(appSessionModule);
        _hardwareCompatibilityLib = Require.NotNull(hardwareCompatibilityLib);
        // The phenotype module is checked but not stored; only its FlagsController is used, to
        // gate the monitoring scope below.
        Require.NotNull(phenotypeModule);
        _userSettingsModule = Require.NotNull(userSettingsModuleRef);
        _systemCompatibilityModule = Require.NotNull(systemCompatibilityModuleRef);

        // Runs MonitorRefreshRatesAsync with both controllers and a cancellation token once both
        // are active; the resulting scope is also what the test hook waits on.
        _monitorScope = WhenActive(phenotypeModule.FlagsController, _emulatorModule.Controller)
            .AsyncCall(MonitorRefreshRatesAsync);
    }

    private async Task MonitorRefreshRatesAsync(
        IPhenotypeFlagsController phenotypeFlagsController,
        IEmulatorController emulatorController,
        CancellationToken ct)
    {
        // With the overlay FPS cap setting off, nothing is observed and the emulator's refresh
        // rate is never touched.
        if (!phenotypeFlagsController.Flags.DynamicFpsCapFeature.EnableOverlayFpsCapSetting)
        {
            return;
        }

        // EmulatorRefreshRate is null whenever the emulator state has no Running part, which later
        // suppresses any update.
        _upstreamStatesObservable =
            _appSessionModule.ObservableAppSessionModuleState.Combine(_userSettingsModule.ObservableSettingsState,
                _emulatorModule.ObservableEmulatorState,
                (appSessionState, userSettingsState, emulatorState) =>
                    new UpstreamStates
                    {
                        DisplaySettings = GetDisplaySettingsDictionary(appSessionState),
                        EmulatorRefreshRate = emulatorState.Running?.RefreshRate,
                        TargetRefreshRate = GetTargetRefreshRate(appSessionState, userSettingsState)
                    });

        try
        {
            // Each state from the stream is handled by awaiting its update before the loop moves
            // on to the next one.
            await foreach (var (_, state) in _upstreamStatesObservable.LatestChangesOfAsync(s => s, ct))
            {
                await MaybeUpdateEmulatorRefreshRateAsync(emulatorController, state.EmulatorRefreshRate,
                    state.TargetRefreshRate);
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Done observing app session.");
        }
        catch (Exception ex)
        {
            _log.Error($"Unexpected exception when monitoring refresh rate changes: {ex:full}");
        }
    }

    /// <summary>
    /// Maps each running session's id to the time its display settings last changed; ToDictionary
    /// throws if two running sessions share an id.
    /// </summary>
    private static MapField<string, long> GetDisplaySettingsDictionary(
        AppSessionModuleState appSessionModuleState)
    {
        return new MapField<string, long>
        {
            appSessionModuleState.AppSessions()
                .Where(s => s.IsRunning())
                .ToDictionary(
                    s => s.SessionId,
                    s => s.Running.DisplaySettingsChangedTimestampMs)
        };
    }

    private async Task MaybeUpdateEmulatorRefreshRateAsync(
        IEmulatorController emulatorController,
        int? emulatorRefreshRate,
        int targetRefreshRate)
    {
        // Skips the update when the emulator isn't running (null rate) or already runs at the
        // target, e.g. 60 against 60.
        if (emulatorRefreshRate is null || emulatorRefreshRate == targetRefreshRate)
        {
            return;
        }

        _log.Info($"Updating emulator refresh rate to {targetRefreshRate}");

        // The target rate in hertz is converted to a vsync period in nanoseconds for the emulator
        // request.
        var request = new SetGuestVsyncRequest
        {
            VsyncPeriodNs = MonitorUtils.ConvertHertzToPeriodNs((uint)targetRefreshRate)
        };

        try
        {
            // The request is sent only within the emulator's ready scope; a false result is logged
            // as a warning and not retried here.
            if (!await WhenActive(emulatorController.GetEmulatorReadyScope())
                    .AsyncReturn((c, _) => c.SetGuestVsyncAsync(request)))
            {
                _log.Warn($"Unable to set emulator refresh rate");
            }
        }
        catch (ScopeInvalidatedException)
        {
            _log.Warn($"While setting emulator refresh rate, emulator scope was invalidated.");
        }
    }

    private int GetTargetRefreshRate(AppSessionModuleState appSessionModuleState,
        Google.Hpe.Shared.V1.UserSettingsState userSettingsState)
    {
        var highestActiveRefreshRate = (int)_hardwareCompatibilityLib.GetHighestActiveRefreshRate();
        // The cap options offered depend on the highest refresh rate currently active on the
        // hardware.
        var availableFpsCaps = FpsCapsPolicy.GetAvailableFpsCapOptions(highestActiveRefreshRate);

        // Each running session gets a cap derived from the machine tier, the available caps and
        // that game's user setting.
        var targetFpsCaps =
            appSessionModuleState.AppSessions()
                .Where(s => s.IsRunning())
                .Select(s => FpsCapsPolicy.GetFpsCap(_systemCompatibilityModule.AssessedMachineTier,
                    availableFpsCaps, userSettingsState.GetGameSetting(s.PackageName)));

        // The fallback cap uses no per-game setting (null), so it reflects only the machine tier
        // and the available caps.
        var defaultFpsCap =
            FpsCapsPolicy.GetFpsCap(_systemCompatibilityModule.AssessedMachineTier, availableFpsCaps, null);
        // The highest cap wins, e.g. sessions capped at 30 and 60 give 60; with no running
        // session, DefaultIfEmpty supplies the default cap.
        return targetFpsCaps.DefaultIfEmpty(defaultFpsCap).Max();
    }

    async Task IRefreshRateMonitorModuleTestInterface.WaitUntilIdleAsync()
    {
        await _monitorScope.WaitForActivationAsync();
        await _upstreamStatesObservable.ForTests.WaitUntilIdleAsync();
    }

    /// <summary>
    /// Snapshot combined from the three upstream sources; as a record struct it compares by value.
    /// </summary>
    private record struct UpstreamStates
    {
        public MapField<string, long> DisplaySettings { get; init; }
        public int? EmulatorRefreshRate { get; init; }
        public int TargetRefreshRate { get; init; }
    }
}
