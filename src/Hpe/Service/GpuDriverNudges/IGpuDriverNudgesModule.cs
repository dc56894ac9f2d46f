using Google.Play.Games.Observables;

namespace Google.Hpe.Service.GpuDriverNudges
{
    /// <summary>
    /// Drives all logic for GPU driver nudges, ensuring all required services exist,
    /// and checking for obsolete GPU drivers on supported PC hardware.
    /// </summary>
    public interface IGpuDriverNudgesModule
    {
        /// <summary>
        /// An observable for the GPU driver nudges state.
        /// </summary>
        IStateObservable<GpuDriverNudgesState> ObservableState { get; }

        /// <summary>
        /// Launches the help url manually.
        /// This method should only be called by the UI.
        /// </summary>
        void LaunchHelpUrl();
    }
}
