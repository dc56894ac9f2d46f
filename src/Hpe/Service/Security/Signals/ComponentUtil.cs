/*
 * Maps each single Component value to a small integer zone id and back, as a pair of extension
 * methods whose tables mirror each other, so Service, Emulator, Client and Android survive a round
 * trip (Emulator → 2 → Emulator).
 */
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Utilities for working with <see cref="Component"/> fields.
    /// </summary>
    public static class ComponentUtil
    {
        private static readonly Logger _log = Logger.ForTag("Signals");

        /// <summary>
        /// Converts a <see cref="Component"/> to an 'zone id'.
        /// </summary>
        public static int ConvertComponentToZoneId(this Component component)
        {
            // Only the four single components have ids; any other value, including Unspecified or
            // a combined value, is logged and becomes 0, which the reverse mapping turns into
            // Unspecified.
            switch (component)
            {
                case Component.Service:
                    return 1;
                case Component.Emulator:
                    return 2;
                case Component.Client:
                    return 3;
                case Component.Android:
                    return 4;
                default:
                    _log.Warn($"Got unknown or composite component {component}.");
                    return 0;
            }
        }
        
        /// <summary>
        /// Converts a "zone" integer to a <see cref="Component"/>.
        /// </summary>
        public static Component ConvertZoneIdToComponent(this int zone)
        {
            switch (zone)
            {
                case 1:
                    return Component.Service;
                case 2:
                    return Component.Emulator;
                case 3:
                    return Component.Client;
                case 4:
                    return Component.Android;
                default:
                    // Any integer outside 1 to 4, such as 0 or 5, is logged and yields Unspecified
                    // rather than throwing.
                    _log.Warn($"Got unknown zone {zone}.");
                    return Component.Unspecified;
            }
        }
    }
}
