/*
 * Turns an optional LMKD feature flag message into one space-separated string of androidboot.lmk
 * guest parameters. A tunable is emitted only when the message marks it as set and its value
 * differs from the matching default constant. The debug switch is emitted whenever it is true.
 * Parameters always appear in the same fixed order.
 */
using System.Collections.Generic;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>
///     Helper class for LMKD (Low Memory Kill Daemon) settings constants and parameter generation.
/// </summary>
internal class LmkdSettings
{
    /// <summary>
    /// These are baselines for suppression: a flag value equal to its constant here produces no
    /// parameter.
    /// </summary>
    private const int DefaultLowAdjOom = 1001;
    private const int DefaultMediumAdjOom = 800;
    private const int DefaultCriticalAdjOom = 0;
    private const int DefaultPsiPartialStallMs = 70;
    private const int DefaultPsiCompleteStallMs = 700;
    private const int DefaultThrashingLimit = 100;
    private const int DefaultThrashingLimitDecay = 10;
    private const int DefaultSwapUtilMax = 100;
    private const int DefaultSwapFreeLowPercentage = 20;

    public static string GetLmkdGuestParameters(ExperimentFlagSnapshot.Types.Features.Types.LmkdFeature? feature)
    {
        // A missing feature yields an empty string, not null.
        if (feature == null)
        {
            return "";
        }

        var parameters = new List<string>();

        // Both checks are needed: the Has flag tells an explicitly set value from the message's
        // unset default, and the inequality drops values that match the local default.
        if (feature.HasLmkdLowOomAdj && feature.LmkdLowOomAdj != DefaultLowAdjOom)
        {
            parameters.Add($"androidboot.lmk.low={feature.LmkdLowOomAdj}");
        }

        if (feature.HasLmkdMediumOomAdj && feature.LmkdMediumOomAdj != DefaultMediumAdjOom)
        {
            parameters.Add($"androidboot.lmk.medium={feature.LmkdMediumOomAdj}");
        }

        if (feature.HasLmkdCriticalOomAdj && feature.LmkdCriticalOomAdj != DefaultCriticalAdjOom)
        {
            parameters.Add($"androidboot.lmk.critical={feature.LmkdCriticalOomAdj}");
        }

        if (feature.HasLmkdPsiPartialStallMs && feature.LmkdPsiPartialStallMs != DefaultPsiPartialStallMs)
        {
            parameters.Add($"androidboot.lmk.psi_partial_stall_ms={feature.LmkdPsiPartialStallMs}");
        }

        if (feature.HasLmkdPsiCompleteStallMs && feature.LmkdPsiCompleteStallMs != DefaultPsiCompleteStallMs)
        {
            parameters.Add($"androidboot.lmk.psi_complete_stall_ms={feature.LmkdPsiCompleteStallMs}");
        }

        if (feature.HasLmkdThrashingLimit && feature.LmkdThrashingLimit != DefaultThrashingLimit)
        {
            parameters.Add($"androidboot.lmk.thrashing_limit={feature.LmkdThrashingLimit}");
        }

        if (feature.HasLmkdThrashingLimitDecay && feature.LmkdThrashingLimitDecay != DefaultThrashingLimitDecay)
        {
            parameters.Add($"androidboot.lmk.thrashing_limit_decay={feature.LmkdThrashingLimitDecay}");
        }

        if (feature.HasLmkdSwapUtilMax && feature.LmkdSwapUtilMax != DefaultSwapUtilMax)
        {
            parameters.Add($"androidboot.lmk.swap_util_max={feature.LmkdSwapUtilMax}");
        }

        if (feature.HasLmkdSwapFreeLowPercentage && feature.LmkdSwapFreeLowPercentage != DefaultSwapFreeLowPercentage)
        {
            parameters.Add($"androidboot.lmk.swap_free_low_percentage={feature.LmkdSwapFreeLowPercentage}");
        }

        // Unlike the tunables, debug logging is a plain boolean with no presence check, and only
        // its true case adds a parameter.
        if (feature.EnableLmkdDebugLogging)
        {
            parameters.Add("androidboot.lmk.debug=true");
        }

        // Example: low set to 900, critical set to 0, debug on and the rest unset gives
        // "androidboot.lmk.low=900 androidboot.lmk.debug=true". Critical is dropped because 0
        // equals its default. An empty list joins to "".
        return string.Join(" ", parameters);
    }
}
