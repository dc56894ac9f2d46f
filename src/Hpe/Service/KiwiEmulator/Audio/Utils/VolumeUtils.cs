/*
 * Defines the valid volume range of 0 to 1 inclusive and a tolerance for comparing float levels,
 * rejecting out-of-range levels before any comparison.
 */
using System;

namespace Google.Hpe.Service.KiwiEmulator.Audio.Utils
{
    public class VolumeUtils
    {
        public const float MaximumVolumeLevel = 1f;
        public const float MinimumVolumeLevel = 0f;

        public const float MaximumVolumeDifference = 0.0001f;

        /// <summary>
        /// A new Guid made once per process run; VolumeConnectionManager passes it as the event
        /// context on each SetMute and SetVolume call.
        /// </summary>
        internal static readonly Guid AudioSessionEventContext = Guid.NewGuid();

        public static bool IsInValidRange(float volumeLevel)
        {
            // NaN fails both comparisons, so it counts as out of range.
            return volumeLevel >= MinimumVolumeLevel && volumeLevel <= MaximumVolumeLevel;
        }

        public static bool LevelsAreEqual(float volumeA, float volumeB)
        {
            if (!IsInValidRange(volumeA))
            {
                throw new ArgumentException($"Volume must be between 0 and 1 inclusive, got {volumeA} for first volume.");
            }

            if (!IsInValidRange(volumeB))
            {
                throw new ArgumentException($"Volume must be between 0 and 1 inclusive, got {volumeB} for second volume.");
            }

            // Example: 0.5 and 0.50005 differ by 0.00005, within 0.0001, so they are equal; 0.5
            // and 0.5002 are not.
            return Math.Abs(volumeA - volumeB) <= MaximumVolumeDifference;
        }
    }
}
