using System;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>
/// Snapshot of guest RAM bounds and host memory figures, used to derive recommendations and for
/// logging.
/// </summary>
public class MemoryRecommendation
{
    public static MemoryRecommendationFormatter LogFormatter { get; } = new();

    /// <summary>
    ///     How much RAM (in megabytes) to recommend that the user uses for this emulator instance.
    ///     Value is between <see cref="RequiredRamMb" /> and
    ///     <see cref="MaximumGuestMemoryMb" />
    ///     This property is used to provide users a more user-friendly GlmUi integration by representing the amount of RAM
    ///     that can be recommended unconditionally for this emulator instance.
    /// </summary>
    public int? RecommendedRamMb { get; set; }

    /// <summary>
    ///     How much RAM (in megabytes) to recommend that the user uses for this emulator instance.
    ///     Value is between <see cref="RequiredRamMb" /> and
    ///     <see cref="MaximumGuestMemoryMb" />
    ///     This property is used to provide users a more user-friendly GlmUi integration by representing the maximum amount
    ///     of RAM
    ///     that can be recommended for this emulator instance.
    /// </summary>
    public int? RecommendedMaxRamMb { get; set; }

    /// <summary>
    ///     The lower bound on RAM required by this kind of emulator instance (independent of flavor).
    ///     Value is between zero and <see cref="MaximumGuestMemoryMb" />
    /// </summary>
    public int RequiredRamMb { get; init; }

    /// <summary>
    ///     The upper bound on the amount of RAM that this emulator instance should ever use, if the
    ///     machine has so much RAM available.
    /// </summary>
    public int MaximumGuestMemoryMb { get; init; }

    /// <summary>
    ///     The total physical RAM installed in the machine, in megabytes.
    /// </summary>
    public int TotalPhysicalRamMb { get; init; }

    /// <summary>
    ///     The total RAM currently available to the operating system, ignoring any VM configuration, in megabytes.
    /// </summary>
    public int AvailablePhysicalRamMb { get; init; }

    /// <summary>
    ///     The amount of RAM that could be allocated by OS page file size increases, if such an increase were permitted.
    ///     May be null on platforms for which this data is unavailable.
    /// </summary>
    public int? AvailableVirtualRamMb { get; init; }

    /// <summary>
    ///     The amount of RAM this emulator instance could grow to use, without growing any OS page files.
    ///     Represents actual, available, hardware RAM.
    ///     Value is between <see cref="RequiredRamMb" /> and <see cref="MaximumGuestMemoryMb" />.
    /// </summary>
    public int AvailableRamMb =>
        AvailableVirtualRamMb ?? AvailablePhysicalRamMb;

    /// <summary>
    /// True when less RAM is available than is installed, e.g. 16384 total and 6000 available.
    /// AvailableRamMb prefers the virtual figure, so a large virtual value can make this false.
    /// </summary>
    public bool IsConstrainedByAvailableRam()
    {
        return TotalPhysicalRamMb > AvailableRamMb;
    }

    /// <summary>
    /// Host figures are read once from the hardware provider at creation; later changes in host
    /// memory are not reflected.
    /// </summary>
    public static MemoryRecommendation InitMemoryRecommendation(IHardwareProvider hardwareProvider,
        int requiredRamMb,
        int maximumGuestMemoryMb)
    {
        return new()
        {
            RequiredRamMb = requiredRamMb,
            MaximumGuestMemoryMb = maximumGuestMemoryMb,

            TotalPhysicalRamMb = hardwareProvider.RamSizeMb,
            AvailablePhysicalRamMb = hardwareProvider.AvailablePhysicalMemMb,
            AvailableVirtualRamMb = hardwareProvider.AvailableVirtualMemMb
        };
    }

    /// <summary>
    /// Registers the shared formatter so a MemoryRecommendation passed to this logger is written
    /// field by field.
    /// </summary>
    public static void AddLogFormatHandler(Logger logger)
    {
        logger.WithFormatHandler(LogFormatter);
    }
}

/// <summary>
/// Carries a recommendation in an event; null is rejected at construction.
/// </summary>
public sealed class MemoryRecommendationArgs : EventArgs
{
    public MemoryRecommendationArgs(MemoryRecommendation recommendation)
    {
        Recommendation = Require.NotNull(recommendation);
    }

    public MemoryRecommendation Recommendation { get; }
}
