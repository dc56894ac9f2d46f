/*
 * Abstract base for memory policies that keeps the required and maximum guest RAM passed to its
 * constructor and leaves recommendations, chunk size, the change event and minimum-memory mode to
 * subclasses. It gives them helpers for sizing a buffer, converting GiB to MB and logging a
 * recommendation's RAM figures.
 */
using System;
using Google.Play.Games.Logging;

#nullable disable
namespace Google.Hpe.Service.KiwiEmulator;

public abstract class KiwiEmulatorMemoryPolicyBase : IKiwiEmulatorMemoryPolicy
{
    public int RequiredEmulatorRamMb { get; init; }
    public abstract int? EmulatorRamChunkSizeMb { get; }
    public int MaximumGuestMemoryMb { get; init; }
    
    protected KiwiEmulatorMemoryPolicyBase(int maximumGuestMemoryMb, int requiredGuestRamMb)
    {
        RequiredEmulatorRamMb = requiredGuestRamMb;
        MaximumGuestMemoryMb = maximumGuestMemoryMb;
    }

    public abstract MemoryRecommendation GetMemoryRecommendation();

    public abstract event EventHandler<MemoryRecommendationArgs> MemoryRecommendationChanged;

    public abstract void EnterMinimumMemoryMode();

    public abstract void ExitMinimumMemoryMode();

    /// <summary>
    /// Takes 7.5% of total physical RAM, truncated, capped at 1024 MB: 8192 gives 614, while 16384
    /// gives 1228, capped to 1024.
    /// </summary>
    protected int ComputeMinimumBuffer(int totalPhysicalRamMb) =>
        Math.Min((int)(0.075 * totalPhysicalRamMb), ToMb(1));

    protected void LogMemoryDetails(MemoryRecommendation recommendation, Logger log)
    {
        // Divides MB by 1024.0 so GiB prints with two decimals, e.g. 16384 as 16.00.
        log.Info($"Detected {recommendation.TotalPhysicalRamMb / 1024.0:N2} GiB total physical RAM");
        log.Info($"Detected {recommendation.AvailablePhysicalRamMb / 1024.0:N2} GiB available physical", $"RAM");
        log.Info($"Detected {recommendation.AvailableVirtualRamMb / 1024.0:N2} GiB available virtual RAM");
    }

    protected static int ToMb(int gb) => 1024 * gb;
}
