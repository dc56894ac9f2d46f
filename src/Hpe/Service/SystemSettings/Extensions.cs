/*
 * Predicates over AvailableDiskSpaceLevel. IsCritical and IsNormal each test one exact value. The
 * other three rely on the enum's numeric order and are true for the named level and for every
 * level with a greater value.
 */
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.SystemSettings
{
    public static class Extensions
    {
        public static bool IsCritical(this AvailableDiskSpaceLevel level) =>
            level == AvailableDiskSpaceLevel.Critical;

        public static bool IsSevereNoAppSessions(this AvailableDiskSpaceLevel level) =>
            level >= AvailableDiskSpaceLevel.SevereNoAppSessions;

        public static bool IsSevere(this AvailableDiskSpaceLevel level) =>
            level >= AvailableDiskSpaceLevel.Severe;

        public static bool IsLow(this AvailableDiskSpaceLevel level) =>
            level >= AvailableDiskSpaceLevel.Low;

        public static bool IsNormal(this AvailableDiskSpaceLevel level)
            => level == AvailableDiskSpaceLevel.Normal;
    }
}
