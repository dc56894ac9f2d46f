using Google.Hpe.Service.KiwiEmulator;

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

        /// <summary>State of the Android system user (user id 0), or null before the guest reports it.</summary>
        public Google.Hpe.Service.V1.AndroidUserState? SystemAndroidUserState() =>
            AndroidUserStates.TryGetValue(SystemAndroidUserId, out var state) ? state : null;

        private const long SystemAndroidUserId = 0;
    }
}
