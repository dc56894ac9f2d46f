using Google.Hpe.Shared.V1;
using Google.Play.Games.HardwareAssessor;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// The hypervisor the emulator VM runs on, as the compatibility checks found it.
    /// </summary>
    public interface IHypervisorController
    {
        /// <summary>The hypervisor enabled on this host.</summary>
        HypervisorType EnabledHypervisorType { get; }

        /// <summary>Records how the emulator exited on GHAXM while no Android game had launched on it yet.</summary>
        void SetGhaxmExitCodeBeforeGamePlayed(long exitCode);

        /// <summary>Records why GHAXM can't run the emulator VM on this host.</summary>
        void SetGhaxmIncompatibilityReason(HypervisorModuleState.Types.GhaxmIncompatibilityReason reason);

        /// <summary>Records that an Android game was launched successfully on this hypervisor.</summary>
        void TrySetSuccessfullyLaunchedAndroidGame();

        /// <summary>Logs the latest compatibility result and the hypervisor it found, before an emulator start.</summary>
        void LogCompatibilityInfo();
    }
}
