using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Protobuf;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// Carries protobuf messages of type <typeparamref name="T"/> as their serialized bytes inside
    /// the frames of an underlying byte-array protocol.
    /// </summary>
    public class ProtoWireProtocol<T> : IMessageWireProtocol<T> where T : class, IMessage<T>
    {
        private readonly Logger _log;
        private readonly IMessageWireProtocol<byte[]> _frameProtocol;
        private readonly MessageParser<T> _parser;

        public ProtoWireProtocol(Logger log, IMessageWireProtocol<byte[]> frameProtocol, MessageParser<T> parser)
        {
            _log = Require.NotNull(log);
            _frameProtocol = Require.NotNull(frameProtocol);
            _parser = Require.NotNull(parser);
        }

        public Task WriteAsync(IAsyncByteWriter byteWriter, T message, CancellationToken token = default)
        {
            Require.NotNull(message);

            return _frameProtocol.WriteAsync(byteWriter, message.ToByteArray(), token);
        }

        /// <summary>
        /// A whole frame that does not parse as <typeparamref name="T"/> is logged and returned as
        /// null, so the reader can go on with the next frame; a closed connection still throws.
        /// </summary>
        public async Task<T> ReadAsync(IAsyncByteReader byteReader, CancellationToken token = default)
        {
            var bytes = await _frameProtocol.ReadAsync(byteReader, token);
            try
            {
                return _parser.ParseFrom(bytes);
            }
            catch (InvalidProtocolBufferException e)
            {
                _log.Error($"Dropping a {bytes.Length}-byte message that is not a valid {typeof(T).Name}: {e.Message}");
                return null!;
            }
        }
    }
}
