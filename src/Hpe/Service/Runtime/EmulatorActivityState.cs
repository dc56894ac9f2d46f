using System;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// Emulator activity seen by the lifecycle evaluators, with its boot timestamp as a time.
    /// </summary>
    public sealed partial class EmulatorActivityState
    {
        /// <summary>BootedTimestampMs as a UTC time (the Unix epoch when it is 0).</summary>
        public DateTimeOffset BootedTimestamp => DateTimeOffset.FromUnixTimeMilliseconds(BootedTimestampMs);
    }
}
