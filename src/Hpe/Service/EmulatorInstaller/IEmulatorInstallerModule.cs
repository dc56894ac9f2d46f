using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.EmulatorInstaller
{
    /// <summary>
    /// Responsible for downloading & installing emulator.
    /// </summary>
    public interface IEmulatorInstallerModule : IModule<Visible>, IStagePrecondition<EmulatorCompatible>
    {
        /// <summary>
        /// Gets the observable state of this module.
        /// </summary>
        IAsyncObservable<EmulatorInstallerState> State { get; }

        /// <summary>
        /// Called when a user requests to start the emulator installation process.
        /// If the emulator is not present, this will initiate install or update.
        /// This also covers the case when user requests relaunch.
        /// </summary>
        /// <param name="userRequestingRelaunch">
        /// Indicates whether this request is to relaunch the emulator.
        /// This can cause an auto-launch of the emulator after the install completes.
        /// </param>
        void HandleUserInstallRequest(bool userRequestingRelaunch = false);
    }

    /// <summary>
    /// Test codes used in Omaha installs.
    /// </summary>
    public enum TestCode
    {
        /// <summary>
        /// Zero is the default when no test code applies.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The three install variants use consecutive codes; a new variant needs a code that
        /// differs from all of them, because each code selects one variant when the install runs.
        /// </summary>
        BattlestarInstallVariantFull = 12241,
        BattlestarInstallVariantThin = 12242,
        BattlestarInstallVariantConverted = 12243,
    }
}
