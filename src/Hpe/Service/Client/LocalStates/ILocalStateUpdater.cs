using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client.LocalStates
{
    /// <summary>
    /// State updater that will be running forever to see what states of LocalState should be changed.
    /// </summary>
    public interface ILocalStateUpdater
    {
        /// <summary>
        /// Long running method that continuously updates the latest LocalState.
        /// Terminate the execution if the cancellation token passed is cancelled.
        /// </summary>
        Task StartAsync(CancellationToken cancelToken);
    }
}
