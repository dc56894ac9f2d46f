using Google.Hpe.Scoping;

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

        /// <summary>The controller, available while the module is active.</summary>
        Scoped<ISystemCompatibilityController> GetController();
    }
}
