using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using MemoryAllocationChangeSource =
    Google.Play.Games.Metrics.MemoryAllocationDetails.Types.MemoryAllocationChangeSource;
using MemoryAllocationSkipReason =
    Google.Play.Games.Metrics.MemoryAllocationDetails.Types.MemoryAllocationSkipReason;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Adds on DynamicKiwiEmulatorMemoryPolicy to provide an interface for testing.
    /// </summary>
    public interface IDynamicKiwiEmulatorMemoryPolicyTestInterface : IKiwiEmulatorMemoryPolicy
    {
        /// <summary>
        /// The current emulator RAM allocation in Mb.
        /// </summary>
        int CurrentRamAllocationMb { get; set; }

        /// <summary>
        /// Last processed memory recommendation. Defaulted to MemoryRecommendation.None if no
        /// valid memory recommendation has been processed.
        /// </summary>
        MemoryRecommendation LastMemoryRecommendation { get; }

        /// <summary>
        /// Last skipped memory recommendation. Defaulted to MemoryRecommendation.None if no
        /// valid memory recommendation has been skipped.
        /// </summary>
        MemoryRecommendation SkippedMemoryRecommendation { get; }

        /// <summary>
        /// Returns a MemoryRecommendationLaunchedGame proto with the given data.
        /// If skipReason is specified as non-missing then
        /// MemoryRecommendationRecord.Skipped is set to true.
        /// </summary>
        RecordDetails GetMemoryRecommendationRecord(
            MemoryAllocationChangeSource allocationChangeSource,
            MemoryRecommendation memoryRecommendation,
            MemoryPressureEvent.Types.TrimLevel? trimLevel = null,
            MemoryAllocationSkipReason? skipReason = null);

        /// <summary>
        /// Determines whether to increase ram allocation based on the LMKD event under certain conditions.
        /// </summary>
        bool ProcessLmkdEvent(int oomScore);
    }
}
