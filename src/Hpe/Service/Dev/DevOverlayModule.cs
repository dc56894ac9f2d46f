/*
 * Bridges the emulator VM state to the emulator backend while the emulator controller is active.
 * It forwards window-mode show requests, pushes the recommended display density and window mode
 * when they change, and creates an audio controller once the window handle is found. OperateAsync
 * attaches the WindowModeSetRequested handler and runs the state loop. Its finally block detaches
 * the handler and releases the audio controller. The loop calls the audio, DPI and mode steps in
 * that order for each non-null state, and fields cache the last DPI and mode sent so repeats are
 * skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Logger = Google.Play.Games.Logging.Logger;

namespace Google.Hpe.Service.Dev;

/// <summary>
/// This class applies settings sent by the backend onto our emulator backend.
/// Also sends back some optional settings, such as audio volume from the client.
/// </summary>
public class DevOverlayModule : Module<EmulatorCompatible, DevEmulator>
{
    private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
    private readonly IRecorderModule _recorderModule;
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Stays zero until the first positive DPI is sent, and is compared with each new value to
    /// avoid resending it.
    /// </summary>
    private int _lastRecommendedDpi;
    private IRecorderLogger? _recorderLogger;
    /// <summary>
    /// Starts at the enum's default value, so a first state whose mode equals that default is never
    /// sent.
    /// </summary>
    private WindowState.Types.Mode _lastWindowMode;
    /// <summary>
    /// Non-null only between a successful acquisition and the finally block of OperateAsync, which
    /// releases it and clears it.
    /// </summary>
    private IAudioControlController? _audioController;

    public DevOverlayModule(IKiwiEmulatorModule kiwiEmulatorModule, IRecorderModule recorderModule)
    {
        _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
        _recorderModule = Require.NotNull(recorderModule);

        // OperateAsync runs through WhenActive on the emulator controller, and the token it
        // receives drives the state loop.
        WhenActive(_kiwiEmulatorModule.Controller).AsyncCall(OperateAsync);
    }

    private async Task OperateAsync(CancellationToken ct)
    {
        _log.Debug($"{nameof(DevOverlayModule)} activating");
        // Captured before the event handler is attached, because HandleWindowModeSetRequested logs
        // through this logger.
        _recorderLogger = _recorderModule.GlobalRecorderLogger;
        _kiwiEmulatorModule.WindowModeSetRequested += HandleWindowModeSetRequested;
        try
        {
            await ObserveKiwiEmulatorStateAsync(ct);
        }
        finally
        {
            // Detaching in finally stops the handler from running after the loop ends, whether it
            // ends by cancellation or by an error.
            _kiwiEmulatorModule.WindowModeSetRequested -= HandleWindowModeSetRequested;
            _audioController?.Release();
            _audioController = null;
        }
    }

    // This is tied to HWND swizzling.
    private void HandleWindowModeSetRequested(object? sender, SetWindowModeRequestArgs e)
    {
        _log.Info($"handling WindowMode setting for {e.Mode}");

        // This should always be a request to *show* the window; there is no "hide" API.
        //
        // This is partially by design - there's an HWND-swizzled window manager
        // built into the emulator itself, which handles the stateless nature of
        // the HWND swizzling code. This seemed reasonable because there is no other
        // code that needs to send this type of request.
        #pragma warning disable CS4014 // Intentionally firing and forgetting.
        _kiwiEmulatorModule.RequestController.ShowWindowAsync(new ShowWindowRequest { VmWindowMode = e.Mode });
        #pragma warning restore CS4014
        
        // The requested mode is recorded as the event's numeric descriptor, cast from the enum
        // value.
        _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.CodeWindowManagerSwizzled, (long)e.Mode);
    }

    private async Task ObserveKiwiEmulatorStateAsync(CancellationToken ct)
    {
        var stateChangeEnumerable = _kiwiEmulatorModule.ObservableKiwiEmulatorState.Map(s => s.KiwiVmState);

        await foreach (var (_, state) in stateChangeEnumerable.AllChangesOfAsync(ct))
        {
            // Null VM states are skipped, so the cached DPI, the cached mode and the audio
            // controller all stay unchanged.
            if (state == null)
            {
                continue;
            }

            // Awaited first, so the next state change is not read until audio controller creation
            // has finished or failed.
            await CreateAudioControllerAsync(state);

            SetDisplayDpi(state);
            SetOverlayWindowMode(state);
        }
    }

    private async Task CreateAudioControllerAsync(KiwiVmState state)
    {
        // Acts only once the window handle is reported found and no controller is held yet, so it
        // creates at most one controller per activation.
        if (state.WindowState?.IsHwndFound() != true || _audioController != null)
        {
            return;
        }
        
        try
        {
            _audioController = await WhenActive(_kiwiEmulatorModule.RequestController.GetAvailableAudioController(true))
                .BlockingReturn(x => x);

            _audioController!.SetInitialVolume(KiwiAudioDevice.Pcmm, 0L, 100f, false);
        }
        catch (Exception e)
        {
            // If acquisition throws, _audioController stays null and the next state with a found
            // handle tries again. If only SetInitialVolume throws, the controller is kept and is
            // not retried.
            _log.Error($"creation of audio controller failed with {e}");
        }
    }

    private void SetDisplayDpi(KiwiVmState state)
    {
        var dpi = state?.RecommendedGuestDisplayDensity?.DynamicDpi;
        // The pattern rejects null as well as zero or negative values; for example, DPI 320
        // arriving twice in a row sends one request, and 0 never overwrites the cache.
        if (dpi is not > 0 || dpi == _lastRecommendedDpi)
        {
            return;
        }

        _log.Info($"setting Android DPI to {dpi}");
        // The cache is updated before the fire-and-forget request completes, so a send that fails
        // is not retried for the same value.
        _lastRecommendedDpi = (int)dpi;

        #pragma warning disable CS4014 // Intentionally firing and forgetting.
        _kiwiEmulatorModule.RequestController.SetAndroidDisplayAsync(new SetAndroidDisplayRequest
        {
            DisplaySettings = new AndroidDisplaySettings { DisplayDensity = (int)dpi }
        });
        #pragma warning restore CS4014
    }

    private void SetOverlayWindowMode(KiwiVmState state)
    {
        // A missing window state or mode leaves the cached mode unchanged.
        if (state?.WindowState?.Mode is not { } mode)
        {
            return;
        }

        if (_lastWindowMode == mode)
        {
            return;
        }

        // The mode is cached before sending, as with DPI, so each distinct change is sent exactly
        // once.
        _lastWindowMode = mode;
        _log.Info($"informing Overlay that window mode is {mode}");
        
        #pragma warning disable CS4014 // Intentionally firing and forgetting.
        _kiwiEmulatorModule.RequestController.SendWindowSettingsAsync(new WindowSettingsState { WindowMode = mode });
        #pragma warning restore CS4014
    }
}
