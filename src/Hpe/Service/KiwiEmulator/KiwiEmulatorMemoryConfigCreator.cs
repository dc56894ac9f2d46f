using System;
using Google.Hpe.Service.Properties;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Logging;

#nullable disable
namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>
///  Create a new <see cref="KiwiEmulatorMemoryConfiguration"/> with decision thresholds based on current available memory and experiment flags
/// </summary>
internal static class KiwiEmulatorMemoryConfigCreator
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Creates a new instance of <see cref="KiwiEmulatorMemoryConfiguration"/> based on provided paramters.
    /// </summary>
    /// <param name="kiwiEmulatorFeature">Kiwi feature snapshot from Phenotype</param>
    /// <param name="restrictDecisionsToAvailableMemory">Indicates if the new config should allow allocating more RAM that is currently available on the host.</param>
    /// <param name="requiredGuestRamMb">Amount of RAM allocated for the guest VM</param>
    /// <param name="maximumGuestMemoryMb">Maximum amount of RAM allocated for the guest VM</param>
    /// <param name="isGhaxmEnabled">True if GHAXM is Enabled.</param>
    /// <returns>New configuration with memory thresholds</returns>
    public static KiwiEmulatorMemoryConfiguration Create(
        ExperimentFlagSnapshot.Types.Features.Types.KiwiEmulatorFeature kiwiEmulatorFeature, 
        bool restrictDecisionsToAvailableMemory,
        int requiredGuestRamMb,
        int maximumGuestMemoryMb,
        bool isGhaxmEnabled)
    {
        // Each local setting is used only when it parses as an integer; an empty, missing or
        // non-numeric value falls back to the experiment flag, so a local override always wins
        // once it is a valid number.
        var minimumGuestMemoryMb = TryParse(EmulatorSettings.Default.MinimumGuestMemoryMb) ?? kiwiEmulatorFeature.MinimumGuestMemoryMb;
        // When no local override parses, the guest RAM passed in by the caller is kept unchanged.
        var emulatorRamMb = TryParse(EmulatorSettings.Default.EmulatorRamMb) ?? requiredGuestRamMb;
        // With GHAXM enabled the remote fallback is the HAXM chunk size rather than the general
        // guest chunk size; a parsed local override applies to both cases alike.
        var ramChunkSizeMb = TryParse(EmulatorSettings.Default.EmulatorRamChunkSizeMb) ?? (isGhaxmEnabled ? kiwiEmulatorFeature.HaxmGuestRamChunkSizeMb : kiwiEmulatorFeature.GuestRamChunkSizeMb);
        var memoryPressureRamChunkSizeMb = TryParse(EmulatorSettings.Default.MemoryPressureEmulatorRamChunkSizeMb) ?? kiwiEmulatorFeature.MemoryPressureGuestRamChunkSizeMb;

        var enableMemoryPressureEventThrottling = kiwiEmulatorFeature.EnableMemoryPressureEventThrottling;
        var memoryPressureEventThrottleTime = TimeSpan.FromSeconds(kiwiEmulatorFeature.MemoryPressureEventThrottleTimeSec);
        // The throttle time is converted from seconds, e.g. a flag value of 5 becomes a
        // five-second TimeSpan.
        _log.Info($"Memory pressure event throttling is", $"{(kiwiEmulatorFeature.EnableMemoryPressureEventThrottling ? "enabled" : "disabled")}.");

        // The LMKD signal and the trim signal are logged as mutually exclusive, so only one
        // low-memory path is reported as active.
        if (kiwiEmulatorFeature.EnableLmkdSignal)
        {
            _log.Info($"LMKD signal enabled, trim signal will be disabled.", $"NeverKill: {kiwiEmulatorFeature.EnableLmkdNeverKill} - ",
                $"{kiwiEmulatorFeature.LmkdNeverKillThreshold}, ",
                $"AutoAccept: {kiwiEmulatorFeature.EnableLmkdAutoAcceptKill} - ",
                $"{kiwiEmulatorFeature.LmkdAutoAcceptKillThreshold}.");
        }
        else
        {
            _log.Info($"LMKD signal disabled, trim signal will be enabled.");
        }

        return new KiwiEmulatorMemoryConfiguration
        {
            EnableMemoryPressureEventThrottling = enableMemoryPressureEventThrottling,
            MemoryPressureEventThrottleTime = memoryPressureEventThrottleTime,
            RestrictDecisionsToAvailableMemory = restrictDecisionsToAvailableMemory,
            MaximumGuestMemoryMb = maximumGuestMemoryMb,
            MinimumGuestMemoryMb = minimumGuestMemoryMb,
            RequiredGuestRamMb = emulatorRamMb,
            RamChunkSizeMb = ramChunkSizeMb,
            MemoryPressureRamChunkSizeMb = memoryPressureRamChunkSizeMb,
            LmkdPolicy = new LmkdPolicy
            {
                EnableSignal = kiwiEmulatorFeature.EnableLmkdSignal,
                EnableNeverKill = kiwiEmulatorFeature.EnableLmkdNeverKill,
                NeverKillThreshold = kiwiEmulatorFeature.LmkdNeverKillThreshold,
                EnableAutoAcceptKill = kiwiEmulatorFeature.EnableLmkdAutoAcceptKill,
                AutoAcceptKillThreshold = kiwiEmulatorFeature.LmkdAutoAcceptKillThreshold,
                EnableScoreMetric = kiwiEmulatorFeature.EnableLmkdScoreMetric,
            }
        };
    }

    /// <summary>
    /// Returns null rather than zero on failure so that a missing setting cannot be mistaken for an
    /// explicit override of 0.
    /// </summary>
    private static int? TryParse(string value)
    {
        if (int.TryParse(value, out var result))
        {
            return result;
        }

        return null;
    }
}
