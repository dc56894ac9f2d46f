using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using TimeZoneConverter;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Maps the local Windows time zone ID to its IANA name; each ID is converted at most once per
    /// instance and the resulting task is shared by all callers.
    /// </summary>
    public sealed class TimeZoneUtils
    {
        private static readonly Logger _log = Logger.ForTag("Environment");

        // Cache the results for Windows time zones that we've [previously] already encountered and converted
        // to their IANA tz database equivalents.
        private readonly ConcurrentDictionary<string, Task<string>> _timeZoneIdToIanaTasks =
            new ConcurrentDictionary<string, Task<string>>();

        /// <summary>
        /// Seeds the cache for the startup time zone so the first caller normally finds a
        /// conversion already under way.
        /// </summary>
        public TimeZoneUtils()
        {
            // PGS specifies an IANA/tzdata timezone when creating new user accounts, so specify the system's current time
            // zone, expressed in IANA/tzdata terms, from the start.
            _timeZoneIdToIanaTasks[TimeZoneInfo.Local.Id] = GetTimeZoneAsync(TimeZoneInfo.Local.Id);
        }

        /// <summary>
        /// Retrieve the system's (asynchronous) time zone id expressed in IANA 2020a format, which PGS expects [so
        /// that it can properly handle daylight savings time].
        /// </summary>
        private static Task<string> GetTimeZoneAsync(string timeZoneId)
        {
            // Conversion runs on the thread pool so the constructor and callers never block on it;
            // callers await the cached task instead.
            return Task.Run(
                () =>
                {
                    if (TZConvert.TryWindowsToIana(timeZoneId, out string ianaTimeZoneId))
                    {
                        return ianaTimeZoneId;
                    }

                    // An unmapped ID still yields a value, so the task never faults on that path;
                    // the log entry is the only trace of the fallback.
                    _log.Warn($"unable to translate Windows time zone {timeZoneId}.");

                    // If no exact match is found, return the IANA/tzdata "UTC" and, to give us an opportunity to
                    // retroactively discover a more accurate mapping, log a warning so that we can obtain the
                    // affected time zone ID through instrumentation.
                    return "etc/utc";
                });
        }

        /// <summary>
        /// Keyed on the current local ID, so if the system time zone changes while running, the new
        /// ID gets its own cached conversion rather than the stale one.
        /// </summary>
        public Task<string> GetTimeZoneAsync() => 
            _timeZoneIdToIanaTasks.GetOrAdd(TimeZoneInfo.Local.Id, GetTimeZoneAsync);
    }
}
