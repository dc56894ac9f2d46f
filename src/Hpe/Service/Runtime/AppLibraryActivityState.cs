using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// App library activity seen by the lifecycle evaluators, with its timestamp as a time.
    /// </summary>
    public sealed partial class AppLibraryActivityState
    {
        /// <summary>LastAppModificationTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset LastAppModificationTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(LastAppModificationTimestampMs);
    }
}
