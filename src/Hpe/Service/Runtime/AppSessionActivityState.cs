using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// App session activity seen by the lifecycle evaluators, with its timestamp as a time.
    /// </summary>
    public sealed partial class AppSessionActivityState
    {
        /// <summary>LastAppSessionTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset LastAppSessionTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(LastAppSessionTimestampMs);
    }
}
