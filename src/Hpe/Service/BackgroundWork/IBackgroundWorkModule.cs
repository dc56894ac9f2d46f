using Google.Play.Games.Observables;

namespace Google.Hpe.Service.BackgroundWork
{
    /// <summary>
    /// Module responsible for managing desktop client background worker.
    /// </summary>
    public interface IBackgroundWorkModule
    {
        /// <summary>
        /// Observable holding the background work state.
        /// </summary>
        IStateObservable<BackgroundWorkState> ObservableBackgroundWorkState { get; }

        /// <summary>
        /// Start a new background work session.
        /// </summary>
        /// <returns>A handle which can be used to stop this background work.</returns>
        BackgroundWorkHandle StartNewBackgroundWork();
    }
}
