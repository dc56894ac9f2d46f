using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// Client activity seen by the lifecycle evaluators, with its timestamps as times.
    /// </summary>
    public sealed partial class ClientActivityState
    {
        /// <summary>LastUserLaunchTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset LastUserLaunchTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(LastUserLaunchTimestampMs);

        /// <summary>LastUserActivityTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset LastUserActivityTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(LastUserActivityTimestampMs);

        /// <summary>StoppedTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset StoppedTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(StoppedTimestampMs);
    }
}
