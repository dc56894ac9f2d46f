namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// State of the emulator process: starting, running (healthy or not), stopping or not running.
    /// </summary>
    public sealed partial class KiwiEmulatorState
    {
        /// <summary>Whether the emulator process is starting.</summary>
        public bool IsStarting() => StatusCase == StatusOneofCase.Starting;

        /// <summary>Whether the emulator process is running, healthy or not.</summary>
        public bool IsRunning() => StatusCase == StatusOneofCase.Running;

        /// <summary>Whether the emulator process is running and reports itself healthy.</summary>
        public bool IsRunningHealthy() => IsRunning() && Running.HealthStatus == HealthStatus.Healthy;

        /// <summary>Whether the emulator process is stopping.</summary>
        public bool IsStopping() => StatusCase == StatusOneofCase.Stopping;

        /// <summary>Whether the emulator process is not running.</summary>
        public bool IsNotRunning() => StatusCase == StatusOneofCase.NotRunning;

        /// <summary>Whether a GPU has been selected for the emulator.</summary>
        public bool HasSelectedGpu() => SelectedGpu != null;
    }
}
