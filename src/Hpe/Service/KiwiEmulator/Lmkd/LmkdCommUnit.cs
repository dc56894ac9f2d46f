using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.Properties;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.Lmkd
{
    public class LmkdCommUnit : ILmkdCommUnit
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        // Any changes to these constants have to be reflected on the guest side.
        //
        // The Port value was arbitrarily selected

        private const int Port = 50200;
        /// <summary>
        /// Values are the wire replies for each hook decision; the guest reads the same integers.
        /// </summary>
        public const int KeepProcessAliveReply = 1 << 14;   // 16384
        public const int KillProcessReply = -1;             // 0xFFFFFFFF

        private readonly INamedPipeService _namedPipeService;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IMessageWireProtocol<int> _protocol;
        private readonly IStateObservable<KiwiEmulatorState> _kiwiEmulatorState;

        // The nullability here is to guard against concurrent modification..
        // we don't protect the nullness check and the use inside the same lock though.
        // The member is assigned on the thread that calls OpenAsync and nulled out
        // when that same thread leaves it - so essentially, we want to protect against
        // other threads checking the value while its transient value is within the
        // range of OpenAsync.
        private IMessageTransport _pipe;

        // hook to be called when we get an lmkd notification. It will be
        // called with the process id, and the function should return true
        // if we want to keep the process alive, or return false to
        // terminate the process.
        private Func<int, bool> _hook;
        private readonly Guid _guid;

        /// <summary>
        /// Reads the field once, so a concurrent null-out in OpenAsync's finally yields false
        /// rather than a null dereference.
        /// </summary>
        public bool Connected => _pipe?.Connected ?? false;

        /// <summary>
        /// Creates a new instance of <see cref="LmkdCommUnit"/>.
        /// Persistent ctor parameter dependencies:
        /// <list type="bullet">
        ///     <item><see cref="INamedPipeService"/></item>
        ///     <item><see cref="IRecorderLogger"/></item>
        ///     <item><see cref="IStateObservable{KiwiEmulatorState}"/></item>
        /// </list>
        /// </summary>
        public LmkdCommUnit(
            INamedPipeService namedPipeService,
            IRecorderLogger recorderLogger,
            IStateObservable<KiwiEmulatorState> kiwiEmulatorState,
            Guid guid)
        {
            _namedPipeService = Require.NotNull(namedPipeService);
            _recorderLogger = Require.NotNull(recorderLogger);
            _protocol = new IntWireProtocol();
            _kiwiEmulatorState = Require.NotNull(kiwiEmulatorState);
            _guid = guid;
        }

        private IByteNamedPipe CreateNamedPipe(int port, Guid guid)
        {
            try
            {
                // The port argument is not used here; the name always comes from the Port
                // constant.
                return _namedPipeService.CreateByteNamedPipe(VsockUtils.GetVsockPipeName(guid, Port),
                    numberOfAllowedInstances: 1);
            }
            catch (SystemException e)
            {
                throw new IOException("Unable to create Vsock pipe: " + e.Message);
            }
        }

        private async Task OpenAsync(TimeSpan timeout, CancellationToken kiwiProcessInvalidationToken)
        {
            IByteNamedPipe byteNamedPipe = null;
            try
            {
                // Creation failure only logs and returns, so StartListening never observes it and
                // the emulator runs without LMKD.
                byteNamedPipe = CreateNamedPipe(Port, _guid);
            }
            catch (Exception exception)
            {
                _log.Error($"{exception}");
                return;
            }

            using (IMessageTransport pipe = new BytePipeConnection(byteNamedPipe, "LmkdConnection"))
            {
                try
                {
                    // Published only for the lifetime of this using block; the finally clears it
                    // before the transport is disposed.
                    _pipe = pipe;

                    try
                    {
                        // Try to connect to LMKD - failing to connect is non-fatal,
                        // because we want the emulator to be usable even if you haven't
                        // turned on LMKD on your guest.
                        await _pipe.OpenAsync(timeout).ConfigureAwait(continueOnCapturedContext: false);

                        // Cancellation is checked after the open because the open itself takes
                        // only a timeout, not the token.
                        if (kiwiProcessInvalidationToken.IsCancellationRequested)
                        {
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error($"Failed to connect to LMKD: {e}");
                        return;
                    }

                    _log.Info("LMKD connected.");

                    while (true)
                    {
                        try
                        {
                            var pid = await _protocol.ReadAsync(_pipe, kiwiProcessInvalidationToken)
                                .ConfigureAwait(continueOnCapturedContext: false);

                            if (kiwiProcessInvalidationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // The hook is read per request, so SetLmkdHook may be called after
                            // listening starts; a missing hook ends the loop without replying.
                            if (_hook == null)
                            {
                                _log.Error("LMKD hook not set, giving up.");
                                return;
                            }
                            else
                            {
                                // The hook is called on a thread-pool thread because of
                                // ConfigureAwait(false); it must not need the caller's context.
                                var reply = _hook(pid) ? KeepProcessAliveReply : KillProcessReply;
                                await _protocol.WriteAsync(_pipe, reply, kiwiProcessInvalidationToken)
                                    .ConfigureAwait(continueOnCapturedContext: false);

                                if (kiwiProcessInvalidationToken.IsCancellationRequested)
                                {
                                    return;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // if we're canceling due to the kiwi being
                            // shut down, that's fine and expected
                            if (kiwiProcessInvalidationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Ignore the error if the game has already shut down.
                            // Low memory killer may re-launch Kiwi, during which it
                            // usually sends a few disconnect messages.
                            // There is no need to log them.
                            if (_kiwiEmulatorState.GetCurrentState().IsRunningHealthy())
                            {
                                _log.Error($"Unexpected LMKD hook error {e.HResult}: {e:full}");
                                _recorderLogger.LogInstantEventWithDescriptor(
                                    BattlestarEventCode.LM_LMKD_DISCONNECTED, e.HResult);
                            }
                            else
                            {
                                _log.Info($"Ignoring LMKD disconnect since emulator not running: {e}");
                            }

                            // Any read or write failure ends listening for good; nothing here
                            // reconnects.
                            return;
                        }
                    }
                }
                finally
                {
                    _pipe = null;
                }
            }
        }

        public void StartListening(CancellationToken kiwiProcessInvalidationToken)
        {
            // Fire-and-forget the open, from the user's perspective.
            // We'll log any errors and eventually giving up if something
            // goes wrong.
            OpenAsync(Settings.Default.PcsConnectionTimeout, kiwiProcessInvalidationToken);
        }

        public void SetLmkdHook(Func<int, bool> hook)
        {
            _hook = hook;
        }
    }
}
