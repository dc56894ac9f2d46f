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

        /// <summary>Records that an Android game was launched successfully on this hypervisor.</summary>
        void TrySetSuccessfullyLaunchedAndroidGame();

        /// <summary>Logs the latest compatibility result and the hypervisor it found, before an emulator start.</summary>
        void LogCompatibilityInfo();
    }
}
