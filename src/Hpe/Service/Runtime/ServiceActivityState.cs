using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// Service activity seen by the lifecycle evaluators, with its timestamps as times.
    /// </summary>
    public sealed partial class ServiceActivityState
    {
        /// <summary>StartedTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset StartedTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(StartedTimestampMs);

        /// <summary>ResumedTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset ResumedTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(ResumedTimestampMs);
    }
}
