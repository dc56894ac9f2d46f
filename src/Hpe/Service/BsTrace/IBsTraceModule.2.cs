using Google.Hpe.Scoping;

namespace Google.Hpe.Service.BsTrace;

/// <summary>
/// Exposes the BsTrace controller.
/// </summary>
public interface IBsTraceModule
{
    /// <summary>
    /// Controller wrapped in Scoped.
    /// </summary>
    Scoped<IBsTraceController> BsTraceController { get; }
}
