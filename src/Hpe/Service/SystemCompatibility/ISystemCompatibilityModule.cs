using Google.Hpe.Scoping;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Checks whether the machine can run the emulator VM.
    /// </summary>
    public interface ISystemCompatibilityModule
    {
        /// <summary>Where a compatibility analysis was started from.</summary>
        enum SystemCompatibilityAnalysisStartOrigin
        {
            /// <summary>The check made while the program launches.</summary>
            PreLaunch,
        }

        /// <summary>Whether the controller logs its analyses; a quiet check turns it off.</summary>
        bool IsLoggingEnabled { get; set; }

        /// <summary>
        /// The latest compatibility result: the last analysis or hypervisor step of the controller; before any, a
        /// result without an assessment.
        /// </summary>
        IStateObservable<SystemCompatibilityResult> ObservableSystemCompatibilityState { get; }

        /// <summary>Whether the latest compatibility result lets the machine run the emulator VM.</summary>
        IStateObservable<bool> SystemIsCompatibleState { get; }

        /// <summary>Active while <see cref="SystemIsCompatibleState"/> holds; invalidated once it no longer does.</summary>
        IScope SystemCompatibleScope { get; }

        /// <summary>The machine tier of the latest compatibility result; Unknown while none assessed it.</summary>
        Tier AssessedMachineTier { get; }

        /// <summary>The controller, available while the module is active.</summary>
        Scoped<ISystemCompatibilityController> GetController();
    }
}
