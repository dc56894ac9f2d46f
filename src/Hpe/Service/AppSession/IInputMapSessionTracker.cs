using Google.Hpe.Shared.V1;
using Google.Hpe.Utils.Logging;
using Google.Play.Games.Observables;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppSession
{
    using InputMap = Google.Hpe.Shared.V1.InputMap;
    /// <summary>
    /// Dispose the tracker once its session ends.
    /// </summary>
    public interface IInputMapSessionTracker : IDisposable
    {
        /// <summary>
        /// Gets the input map that was known at the start of this tracker - which is most likely the current node's last observed input map.
        /// </summary>
        InputMap InitialInputMap { get; }

        /// <summary>
        /// Gets an observable that emits the current input map tracked by this tracker.
        /// </summary>
        IAsyncObservable<InputMap> CurrentInputMap { get; }

        /// <summary>
        /// Starts tracking the input map. token stops the tracking.
        /// </summary>
        Task StartAsync(CancellationToken token);
    }
}
