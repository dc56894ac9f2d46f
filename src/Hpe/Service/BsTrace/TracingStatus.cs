/*
 * Four tracing states. Idle is the zero default.
 */
namespace Google.Hpe.Service.BsTrace
{
    internal enum TracingStatus
    {
        Idle,
        Starting,
        Tracing,
        Stopping,
    }
}
