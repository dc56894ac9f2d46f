using Google.Play.Games.Logging;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// The VM's audio sessions, one per PCM card, as the VM reports them.
    /// </summary>
    public sealed partial class KiwiVmAudioStates
    {
        private static readonly Formatter _logFormatter = new();

        /// <summary>
        /// Makes <paramref name="logger"/> write audio states as one short entry per card instead
        /// of the whole message.
        /// </summary>
        public static void AddLogFormatHandler(Logger logger)
        {
            logger.WithFormatHandler(_logFormatter);
        }

        /// <summary>
        /// Writes each session as "card N: state connection pid=P", e.g.
        /// "[card 0: Initialized SessionStateActive pid=42]".
        /// </summary>
        private sealed class Formatter : LogFormatHandler<KiwiVmAudioStates>
        {
            protected override bool Format(KiwiVmAudioStates value, string format, LogFormatHandlerOutput output)
            {
                output.Log("[");
                for (int i = 0; i < value.AudioSessionStates.Count; i++)
                {
                    AudioSessionState state = value.AudioSessionStates[i];
                    string separator = i == 0 ? "" : ", ";
                    output.Log($"{separator}card {i}: {state.StateCase} {state.SessionConnectionState} pid={state.ProcessId}");
                }

                output.Log("]");
                return true;
            }
        }
    }
}
