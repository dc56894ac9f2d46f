using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// Tray icon and toast activity seen by the lifecycle evaluators, with its timestamp as a time.
    /// </summary>
    public sealed partial class MiscModuleActivityState
    {
        /// <summary>LastUserActivityTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset LastUserActivityTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(LastUserActivityTimestampMs);
    }
}
