using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Protobuf;

namespace Google.Hpe.Service.BsTrace;

/// <summary>
/// Runs one trace of host and guest together: the BsTrace process traces the host while the
/// guest traces Android; on stop the guest's trace is handed to BsTrace, which writes both into
/// one file.
/// </summary>
public sealed class CombinedTracingModule : Module<EmulatorCompatible>, ICombinedTracingModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>How long the guest has to send its trace after the stop request.</summary>
    internal static readonly TimeSpan GuestTraceTimeout = TimeSpan.FromSeconds(30);

    private readonly IBsTraceModule _bsTraceModule;
    private readonly IKiwiEmulatorModule _kiwiEmulatorModule;

    public CombinedTracingModule(IBsTraceModule bsTraceModule, IKiwiEmulatorModule kiwiEmulatorModule)
    {
        _bsTraceModule = Require.NotNull(bsTraceModule);
        _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
    }

    /// <summary>
    /// Starts the host trace, then the guest's; true when both were asked to start.
    /// </summary>
    public async Task<bool> StartTracingAsync()
    {
        var hostStarted = await WhenActive(_bsTraceModule.BsTraceController)
            .AsyncReturn((controller, _) => controller.StartTracingAsync());
        if (!hostStarted)
        {
            return false;
        }

        var guestStarted = await _kiwiEmulatorModule.RequestController.SendGuestTraceRequestAsync(
            new GuestTraceRequest { Action = GuestTraceRequest.Types.Action.Start });
        if (!guestStarted)
        {
            _log.Warn($"Guest trace could not be started; the trace holds the host only.");
        }

        return true;
    }

    /// <summary>
    /// Stops the guest's trace and waits for it (up to <see cref="GuestTraceTimeout"/>), then stops
    /// the host trace, which writes both to <paramref name="tracePath"/>. Without the guest's trace
    /// the host trace is still written.
    /// </summary>
    public async Task<bool> StopTracingAsync(string tracePath)
    {
        var guestTrace = await StopGuestTraceAsync(ModuleShutdownToken);
        return await WhenActive(_bsTraceModule.BsTraceController)
            .AsyncReturn((controller, _) => controller.StopTracingAsync(tracePath, guestTrace));
    }

    private async Task<ByteString> StopGuestTraceAsync(CancellationToken ct)
    {
        var received = new TaskCompletionSource<ByteString>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnGuestTraceReceived(object? sender, GuestTraceResultArgs args) =>
            received.TrySetResult(args.Result.TraceData);

        // Subscribed before the request, so an answer that comes at once is not missed.
        _kiwiEmulatorModule.GuestTraceReceived += OnGuestTraceReceived;
        try
        {
            if (!await _kiwiEmulatorModule.RequestController.SendGuestTraceRequestAsync(
                    new GuestTraceRequest { Action = GuestTraceRequest.Types.Action.Stop }))
            {
                _log.Warn($"Guest trace could not be stopped; the trace holds the host only.");
                return ByteString.Empty;
            }

            return await received.Task.WaitAsync(GuestTraceTimeout, ct);
        }
        catch (TimeoutException)
        {
            _log.Warn($"No guest trace within {GuestTraceTimeout}; the trace holds the host only.");
            return ByteString.Empty;
        }
        finally
        {
            _kiwiEmulatorModule.GuestTraceReceived -= OnGuestTraceReceived;
        }
    }
}
