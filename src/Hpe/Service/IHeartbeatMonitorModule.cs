using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service
{
    /// <summary>
    /// The module that runs the heartbeat monitor while the program is in the Runnable stage.
    /// </summary>
    public interface IHeartbeatMonitorModule : IModule<Runnable>
    {
    }
}
