using System.Threading;
using Google.Hpe.Shared.V1;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// The hypervisor of the latest compatibility result: the assessed one while the result lets the
    /// machine run the emulator VM, none otherwise (a hypervisor still to be turned on is not enabled).
    /// </summary>
    public sealed class HypervisorController : IHypervisorController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly ISystemCompatibilityModule _systemCompatibilityModule;
        private int _successfullyLaunchedAndroidGame;

        /// <param name="systemCompatibilityModule">The compatibility check whose latest result is read.</param>
        public HypervisorController(ISystemCompatibilityModule systemCompatibilityModule)
        {
            _systemCompatibilityModule = systemCompatibilityModule;
        }

        /// <inheritdoc />
        public HypervisorType EnabledHypervisorType
        {
            get
            {
                var result = _systemCompatibilityModule.ObservableSystemCompatibilityState.GetCurrentState();
                return result.IsSuccessful()
                    ? result.Assessment?.CurrentOrDesiredHypervisor ?? HypervisorType.None
                    : HypervisorType.None;
            }
        }

        public void SetGhaxmExitCodeBeforeGamePlayed(long exitCode)
        {
            if (!HasSuccessfullyLaunchedAndroidGame)
            {
                _log.Info($"The emulator exited on GHAXM with code {exitCode} before any game launched.");
            }
        }

        public void SetGhaxmIncompatibilityReason(HypervisorModuleState.Types.GhaxmIncompatibilityReason reason) =>
            _log.Warn($"GHAXM is incompatible with this host: {reason}.");

        /// <summary>Whether an Android game was launched successfully on this hypervisor.</summary>
        public bool HasSuccessfullyLaunchedAndroidGame => Volatile.Read(ref _successfullyLaunchedAndroidGame) != 0;

        /// <summary>
        /// Records that an Android game was launched successfully on this hypervisor; only the first
        /// launch is recorded.
        /// </summary>
        public void TrySetSuccessfullyLaunchedAndroidGame()
        {
            if (Interlocked.Exchange(ref _successfullyLaunchedAndroidGame, 1) == 0)
            {
                _log.Info($"First Android game launched successfully on {EnabledHypervisorType}.");
            }
        }

        /// <inheritdoc />
        public void LogCompatibilityInfo()
        {
            var result = _systemCompatibilityModule.ObservableSystemCompatibilityState.GetCurrentState();
            _log.Info($"System compatibility: {result}; enabled hypervisor: {EnabledHypervisorType}; ",
                $"assessed hypervisor: {result.Assessment?.CurrentOrDesiredHypervisor}; ",
                $"Android game launched before: {HasSuccessfullyLaunchedAndroidGame}.");
        }
    }
}
