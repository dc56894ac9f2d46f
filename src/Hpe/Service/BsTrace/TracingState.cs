/*
 * Immutable snapshot of tracing: status, pending start and result tasks, last start and stop
 * times, and a cached combined trace path.
 */
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.BsTrace
{
    internal record TracingState(TracingStatus Status, Task<bool>? StartTracingTask, Task<bool>? TraceResultTask,
                                 DateTimeOffset LastTraceStartTime, DateTimeOffset LastTraceStopTime,
                                 string? CachedCombinedTracePath)
    {
        /// <summary>
        /// One shared idle instance, with both times at MinValue and no tasks or path.
        /// </summary>
        public static TracingState Initial { get; } = new(TracingStatus.Idle, null, null, DateTimeOffset.MinValue,
                                                           DateTimeOffset.MinValue, null);
    }
}
