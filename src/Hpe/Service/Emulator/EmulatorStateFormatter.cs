using Google.Play.Games.Logging;
using Google.Protobuf;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Writes an <see cref="EmulatorState"/> as indented JSON, so a logged state reads one field a line.
    /// </summary>
    public sealed class EmulatorStateFormatter : LogFormatHandler<EmulatorState>
    {
        private static readonly JsonFormatter _formatter = new(JsonFormatter.Settings.Default.WithIndentation());

        protected override bool Format(EmulatorState state, string format, LogFormatHandlerOutput output)
        {
            output.Log(_formatter.Format(state));
            return true;
        }
    }
}
