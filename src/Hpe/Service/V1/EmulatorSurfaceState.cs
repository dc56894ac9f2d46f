using Google.Play.Games.Logging;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// State of one emulator surface: its window, guest display and what runs on it.
    /// </summary>
    public sealed partial class EmulatorSurfaceState
    {
        /// <summary>
        /// Makes <paramref name="logger"/> write an EmulatorSurfaceState as its fields (the
        /// message's JSON form) wherever one is logged.
        /// </summary>
        public static void AddLogFormatHandler(Logger logger)
        {
            logger.WithFormatHandler(new FormatHandler());
        }

        private sealed class FormatHandler : LogFormatHandler<EmulatorSurfaceState>
        {
            protected override bool Format(EmulatorSurfaceState value, string format, LogFormatHandlerOutput output)
            {
                output.Log(value.ToString());
                return true;
            }
        }
    }
}
