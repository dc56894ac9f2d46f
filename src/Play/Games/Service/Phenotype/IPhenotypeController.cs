using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// Hands out copies of the flags in force that a user keeps for its whole life (until it checks them in).
    /// </summary>
    public interface IPhenotypeController
    {
        /// <summary>
        /// A copy of the flags in force, kept by <paramref name="useSite"/> until it calls
        /// <see cref="BattlestarFlagsCheckout.CheckIn"/>.
        /// </summary>
        BattlestarFlagsCheckout CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite useSite);

        /// <summary>
        /// Sets what the machine is (its graphics stack, hypervisor and tier), which flag requests
        /// carry from then on so experiments can target it.
        /// </summary>
        void UpdateApplicationProperties(Google.Play.Games.Metrics.GraphicsApiType graphicsApiType,
            Google.Play.Games.Metrics.HypervisorType hypervisorType, Google.Hpe.Shared.V1.MachineTier machineTier);
    }
}
