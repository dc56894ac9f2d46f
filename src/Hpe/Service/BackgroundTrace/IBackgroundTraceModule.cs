using Google.Hpe.Scoping;

namespace Google.Hpe.Service.BackgroundTrace
{
    /// <summary>
    /// Module responsible for tracing in the background as part of the metrics platform initiative.
    /// </summary>
    public interface IBackgroundTraceModule
    {
        /// <summary>
        /// Gets the background trace controller implementation associated with this module.
        /// </summary>
        Scoped<IBackgroundTraceController> Controller { get; }
    }
}
