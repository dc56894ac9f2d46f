using System;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Defines memory settings that the emulator's binaries, configuration, and control interface use.
    /// </summary>
    /// <param name="RestrictDecisionsToAvailableMemory">Prevent operations that could lead to undefined behavior.</param>
    /// <param name="MaximumGuestMemoryMb">Maximum allowed guest memory size in megabytes.</param>
    /// <param name="MinimumGuestMemoryMb">Minimum allowed guest memory size in megabytes.</param>
    /// <param name="RequiredGuestRamMb">Minimum guest memory size for the emulator to start</param>
    /// <param name="RamChunkSizeMb">Minimum amount of guest memory that can be hotplugged at one time.</param>
    /// <param name="MemoryPressureRamChunkSizeMb">Minimum amount of guest memory that can be reclaimed in response to a memory pressure event.</param>
    /// <param name="EnableMemoryPressureEventThrottling">Delay processing of subsequent memory pressure events after handling one.</param>
    /// <param name="MemoryPressureEventThrottleTime">If throttling of memory pressure event processing is active, this is the time after handling a memory pressure event before processing another one.</param>
    public record KiwiEmulatorMemoryConfiguration
    {
        /// <summary>
        /// Defines memory settings that the emulator's binaries, configuration, and control interface use.
        /// </summary>
        public KiwiEmulatorMemoryConfiguration() { }

        /// <summary>
        /// Init-only like every property here, so a change needs a new instance, e.g. from a
        /// with-expression; record equality compares all of them.
        /// </summary>
        public bool RestrictDecisionsToAvailableMemory { get; init; }

        /// <summary>
        /// Sizes in this record are in megabytes and stay 0 when not set.
        /// </summary>
        public int MaximumGuestMemoryMb { get; init; }

        public int MinimumGuestMemoryMb { get; init; }

        public int RequiredGuestRamMb { get; init; }

        public int RamChunkSizeMb { get; init; }

        public int MemoryPressureRamChunkSizeMb { get; init; }

        /// <summary>
        /// Defaults to false, so throttling is off unless set.
        /// </summary>
        public bool EnableMemoryPressureEventThrottling { get; init; }

        /// <summary>
        /// If the initializer leaves this out, it stays TimeSpan.Zero.
        /// </summary>
        public TimeSpan MemoryPressureEventThrottleTime { get; init; }

        public LmkdPolicy LmkdPolicy { get; init; }
    }
}
