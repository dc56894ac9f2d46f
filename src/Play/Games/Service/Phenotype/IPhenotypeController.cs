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
    }
}
