/*
 * Starts tracing and stops it into a trace path, with both calls returning a bool.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using System.Threading.Tasks;

namespace Google.Hpe.Service.BsTrace;

public interface ICombinedTracingModule : IModule<EmulatorCompatible>
{
    Task<bool> StartTracingAsync();

    Task<bool> StopTracingAsync(string tracePath);
}
