using Google.Play.Games.Logging;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// The state of one emulator surface: the host window a guest display is shown in.
    /// </summary>
    public sealed partial class EmulatorSurfaceState
    {
        private static readonly Formatter _logFormatter = new();

        /// <summary>
        /// Makes <paramref name="logger"/> write surface states as one line naming the display,
        /// its window and what it shows, instead of the whole message.
        /// </summary>
        public static void AddLogFormatHandler(Logger logger)
        {
            logger.WithFormatHandler(_logFormatter);
        }

        /// <summary>
        /// Writes e.g. "display 3 window 1234 Windowed Visible task com.example.game ratio Unspecified".
        /// </summary>
        private sealed class Formatter : LogFormatHandler<EmulatorSurfaceState>
        {
            protected override bool Format(EmulatorSurfaceState value, string format, LogFormatHandlerOutput output)
            {
                output.Log($"display {value.HostDisplayId} window {value.WindowHandle} {value.Window?.Mode} {value.Window?.Visibility}");
                output.Log($" task {value.ForegroundTask} ratio {value.DisplayRatio}");
                return true;
            }
        }
    }
}
