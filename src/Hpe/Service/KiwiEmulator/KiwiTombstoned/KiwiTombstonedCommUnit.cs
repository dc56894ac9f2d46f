/*
 * Keeps a KiwiTombstonedCommController running for the given guid and re-creates it whenever it is
 * invalidated, re-raising its tombstone events as this unit's own. The constructor starts the loop
 * without awaiting it, bound to the host's invalidation token. Each pass subscribes to a fresh
 * controller, adopts it, waits for it to invalidate, unsubscribes, and then waits before the next
 * pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator.KiwiTombstoned
{
    public class KiwiTombstonedCommUnit : ScopeHosted, IKiwiTombstonedCommUnit
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly INamedPipeService _namedPipeServiceRef;
        private readonly Guid _guid;

        public KiwiTombstonedCommUnit(INamedPipeService namedPipeService, Guid guid)
        {
            _namedPipeServiceRef = namedPipeService;
            _guid = guid;
            _ = ConnectionLoopAsync(HostInvalidationToken);
        }

        public event EventHandler<TombstoneReceivedEventArgs> TombstoneReceived;

        private async Task ConnectionLoopAsync(CancellationToken token)
        {
            int currentRetryDelay = InitialRetryDelay;

            while(!token.IsCancellationRequested)
            {
                KiwiTombstonedCommController controller = null;
                try
                {
                    controller = new KiwiTombstonedCommController(_namedPipeServiceRef, _guid);
                    controller.TombstoneReceived += OnTombstoneReceivedFromController;
                    Adopt(controller);
                    _log.Info("KiwiTombstoned controller scope created");

                    await controller.WaitForInvalidationAsync();
                }
                catch (Exception e)
                {
                    // Failures from creating or awaiting a controller are logged, and the loop
                    // still retries.
                    _log.Warn($"scope failed with an exception: {e:full}");
                }
                finally
                {
                    if (controller != null)
                    {
                        // Unsubscribing leaves only the current controller forwarding events here.
                        controller.TombstoneReceived -= OnTombstoneReceivedFromController;
                    }
                }
                _log.Info("KiwiTombstoned controller scope invalidated.");
                // Checked before delaying so a host shutdown exits at once. Cancellation during
                // the delay instead throws out of the loop, which also ends it.
                if (token.IsCancellationRequested)
                {
                    _log.Info("KiwiTombstoned Module invalidated. Exiting connection loop");
                    break;
                }
                await Task.Delay(TimeSpan.FromSeconds(currentRetryDelay), token);
                // The delay in seconds runs 1, then 2, then 4, and then stays at 5 for every later
                // pass, because 4*2=8 is clamped by Math.Min. It is never reset after a successful
                // connection.
                currentRetryDelay = Math.Min(currentRetryDelay * RetryCoefficient, MaxRetryDelay);
                controller = null;
            }
        }

        private void OnTombstoneReceivedFromController(object sender, TombstoneReceivedEventArgs e)
        {
            TombstoneReceived?.Invoke(this, e);
        }

        private const int InitialRetryDelay = 1;
        private const int RetryCoefficient = 2;
        // We could evict this controller everytime we hit pipe error - but in cases where
        // kiwi connects before we get a chance to attempt a connection,
        // this can lead to endless connection loops.
        private const int MaxRetryDelay = 5;
    }
}
