using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Emulator
{
    public sealed partial class EmulatorState
    {
        private static readonly Formatter _logFormatter = new();

        /// <summary>
        /// Makes <paramref name="logger"/> write emulator states without their VM, guest service
        /// and window parts, which are logged on their own when they change.
        /// </summary>
        public static void AddLogFormatHandler(Logger logger)
        {
            logger.WithFormatHandler(_logFormatter);
        }

        private sealed class Formatter : LogFormatHandler<EmulatorState>
        {
            protected override bool Format(EmulatorState value, string format, LogFormatHandlerOutput output)
            {
                EmulatorState rest = value.Clone();
                rest.KiwiVmState = null;
                rest.PcsState = null;
                rest.WindowState = null;
                // Written as text, so that this handler is not asked to format it again.
                output.Log(rest.ToString());
                return true;
            }
        }
    }
}
