using Google.Hpe.Service.KiwiEmulator;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// State of the emulator as the rest of the service sees it, copied from the emulator
    /// process state by the state mutator.
    /// </summary>
    public sealed partial class EmulatorState
    {
        /// <summary>Whether the emulator is starting.</summary>
        public bool IsStarting() => StatusCase == StatusOneofCase.Starting;

        /// <summary>Whether the emulator is running, healthy or not.</summary>
        public bool IsRunning() => StatusCase == StatusOneofCase.Running;

        /// <summary>Whether the emulator is running and reports itself healthy.</summary>
        public bool IsRunningHealthy() => IsRunning() && Running.HealthStatus == HealthStatus.Healthy;

        /// <summary>Whether the emulator is stopping.</summary>
        public bool IsStopping() => StatusCase == StatusOneofCase.Stopping;

        /// <summary>Whether the emulator is not running.</summary>
        public bool IsNotRunning() => StatusCase == StatusOneofCase.NotRunning;

        /// <summary>Whether a GPU has been selected for the emulator.</summary>
        public bool HasSelectedGpu() => SelectedGpu != null;

        /// <summary>Whether the running emulator's launch configuration names a graphics stack.</summary>
        public bool HasSelectedGraphicsStack() =>
            Running?.LaunchConfig is { } config && config.GraphicsStack != LaunchConfiguration.Types.GraphicsStack.Unknown;

        /// <summary>
        /// Whether the emulator runs but was marked unhealthy before it finished booting (boot progress
        /// below 100), so its Android users are probably stuck starting or stopping.
        /// </summary>
        public bool IsInUnhealthyStartState() =>
            IsRunning() && IsFailure(Running.HealthStatus) && BootProgress < 100;

        /// <summary>Whether the emulator runs but reports a health failure.</summary>
        public bool IsRunningUnhealthy() => IsRunning() && IsFailure(Running.HealthStatus);

        /// <summary>
        /// Whether the emulator is stopping because something went wrong (an unhealthy stopping
        /// reason), rather than because it was asked to.
        /// </summary>
        public bool IsStoppingUnhealthy() => IsStopping() && Stopping.StoppingReason.IsUnhealthyStoppingReason();

        /// <summary>Whether the emulator is stopping after a launch that never came up (a bad launch).</summary>
        public bool CouldNotStart() =>
            IsStopping() && Stopping.SessionInfo?.Result == EmulatorSessionInfo.Types.EmulatorLaunchResult.BadLaunch;

        /// <summary>
        /// Registers the formatter that writes an <see cref="EmulatorState"/> passed to
        /// <paramref name="logger"/> as indented JSON, one field a line.
        /// </summary>
        public static void AddLogFormatHandler(Logger logger) => logger.WithFormatHandler(LogFormatter);

        private static readonly EmulatorStateFormatter LogFormatter = new();

        internal static bool IsFailure(HealthStatus status) =>
            status is not (HealthStatus.Unknown or HealthStatus.NotReady or HealthStatus.Healthy);

        /// <summary>State of the Android system user (user id 0), or null before the guest reports it.</summary>
        public Google.Hpe.Service.V1.AndroidUserState? SystemAndroidUserState() =>
            AndroidUserStates.TryGetValue(SystemAndroidUserId, out var state) ? state : null;

        private const long SystemAndroidUserId = 0;
    }
}
