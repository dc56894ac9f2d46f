using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Invalidates a scope that needed the emulator because the emulator stopped (or failed to start): why it
    /// stopped, its last known health and, when the emulator process reported one, its exit code.
    /// </summary>
    public sealed class EmulatorStoppingReason : IScopeInvalidationReason
    {
        public EmulatorStoppingReason(Stopping.Types.StoppingReason kiwiStoppingReason,
            HealthStatus kiwiUnhealthyStatus = default)
        {
            KiwiStoppingReason = kiwiStoppingReason;
            KiwiUnhealthyStatus = kiwiUnhealthyStatus;
        }

        /// <summary>Why the emulator stopped.</summary>
        public Stopping.Types.StoppingReason KiwiStoppingReason { get; }

        /// <summary>The emulator's last known health status when it stopped.</summary>
        public HealthStatus KiwiUnhealthyStatus { get; }

        /// <summary>The emulator process's exit code, or null when it is not known.</summary>
        public int? ExitCode { get; init; }

        /// <summary>The reason of a stop the emulator process reported in its stopping state.</summary>
        public static EmulatorStoppingReason FromEmulatorStoppingState(Stopping stopping) =>
            new(stopping.StoppingReason, stopping.LastKnownHealthStatus) { ExitCode = stopping.ExitCode };
    }
}
