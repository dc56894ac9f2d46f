/*
 * Runs the service side of the secure-environment channel over a message transport. ConnectAsync
 * builds a datagram dispatcher, registers a handler for incoming state messages, opens the
 * transport, and then sends a config request carrying the key flag and the encryption key. An
 * incoming state is written into the shared observable only when it differs from the current one.
 * Dispose releases the transport and the dispatcher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;

namespace Google.Hpe.Service.SecureEnv
{
    internal class SecureEnvCommController : ISecureEnvCommController, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly MutableProtoObservable<SecureEnvCommState> _secureEnvCommState;

        private IMessageTransport _connection;
        private DatagramMessageDispatcher _dispatcher;

        public SecureEnvCommController(IMessageTransport messageTransport,
            MutableProtoObservable<SecureEnvCommState> secureEnvCommState)
        {
            _secureEnvCommState = Require.NotNull(secureEnvCommState);
            _connection = Require.NotNull(messageTransport);
        }

        public async Task ConnectAsync(bool enableSecureEnvKey, byte[] key)
        {
            _dispatcher = new DatagramMessageDispatcher(_connection,
                new DatagramWireProtocol("SecureEnvDatagramProtocol"),
                "SecureEnvDatagramMessageDispatcher");

            // The receiver is registered before OpenAsync, so a state message that arrives as soon
            // as the transport opens already has a handler.
            _dispatcher.RegisterReceiver<SecureEnvState, EmptyResponse>(IpcMethods.SecureEnvState,
                OnReceivedSecureEnvState);
            await _connection.OpenAsync();
            _log.Info($"SecureEnv communication controller started.");

            // A null key is sent as ByteString.Empty, because protobuf bytes fields cannot be set
            // to null.
            var setConfigRequest = new SetSecureEnvConfigRequest
            {
                EnableSecureEnvKey = enableSecureEnvKey,
                EncryptionKey = key != null ? ByteString.CopyFrom(key) : ByteString.Empty,
            };

            _log.Info($"Sending SecureEnv config.");
            await _dispatcher.RequestAsync<SetSecureEnvConfigRequest, EmptyResponse>(
                IpcMethods.SecureEnvConfigRequest,
                setConfigRequest);
        }

        private void OnReceivedSecureEnvState(SecureEnvState secureEnvState)
        {
            _secureEnvCommState.Mutate(state =>
            {
                // An equal state is skipped, so observers see only actual changes.
                if (secureEnvState.Equals(state.SecureEnvState)) return false;
                state.SecureEnvState = secureEnvState;
                return true;
            });
        }

        public void Dispose()
        {
            // Interlocked.Exchange takes and clears each field atomically, so a repeated or
            // concurrent Dispose disposes each object at most once.
            Interlocked.Exchange(ref _connection, null)?.Dispose();
            Interlocked.Exchange(ref _dispatcher, null)?.Dispose();
        }
    }
}
