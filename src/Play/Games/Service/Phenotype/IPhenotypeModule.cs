using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// The experiment flags module: the flags in force, their checkouts, and the first fetch of the flags at start.
    /// </summary>
    public interface IPhenotypeModule
    {
        /// <summary>Who checks out a flags snapshot.</summary>
        public enum SnapshotUseSite
        {
            /// <summary>The service core, for the life of the client process.</summary>
            Core,

            /// <summary>An emulator launch, for the life of that emulator.</summary>
            KiwiEmulatorLaunch,

            /// <summary>A debug menu dialog, while it is open.</summary>
            DebugMenu,
        }

        /// <summary>How the first fetch of the flags ended.</summary>
        public enum InitialSyncAttemptOutcome
        {
            /// <summary>The flags were fetched and are in force.</summary>
            Succeeded = 1,

            /// <summary>The fetch failed; the flags in force are the defaults.</summary>
            Failed = 2,
        }

        /// <summary>The flags in force, while the module is active.</summary>
        Scoped<IPhenotypeFlagsController> FlagsController { get; }

        /// <summary>The snapshot checkouts, while the module is active.</summary>
        Scoped<IPhenotypeController> Controller { get; }

        /// <summary>Whether the program was started with a file of flag overrides.</summary>
        bool WasLaunchedWithOverrides { get; }

        /// <summary>How long a launch that needs the flags waits for the first fetch.</summary>
        TimeSpan DefaultInitialSyncTimeout { get; }

        /// <summary>
        /// Waits for the first fetch of the flags to end; <paramref name="cancellationToken"/> ends only the wait.
        /// </summary>
        Task<InitialSyncAttemptOutcome> BestEffortWaitForInitialSyncAsync(CancellationToken cancellationToken);

        /// <summary>Shows the flags in force, for debugging.</summary>
        void ShowDebugScreen();
    }
}
