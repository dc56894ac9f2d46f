using Google.Hpe.Utils;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.BsTrace
{
    /// <summary>
    /// BsTraceModule responsible for handling settings, launching and tearing down the BsTrace process, as well as
    /// managing BsTrace IPC communication.
    /// </summary>
    public interface IBsTraceModule : IModule<EmulatorCompatible>
    {
        /// <summary>
        /// Controller wrapped in Scoped.
        /// </summary>
        Scoped<IBsTraceController> BsTraceController { get; }
    }
}
