using System;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// The experiment flags in force: each flag's default value, overridden by the local overrides, as of the last
    /// refresh.
    /// </summary>
    public interface IPhenotypeFlagsController
    {
        /// <summary>
        /// The flags in force. Every feature message is set, so a flag is read as <c>Flags.SomeFeature.SomeFlag</c>;
        /// the object is replaced, never changed, by a refresh.
        /// </summary>
        ExperimentFlagSnapshot.Types.Features Flags { get; }

        /// <summary>Raised after a refresh that changed <see cref="Flags"/>.</summary>
        event EventHandler? OnFlagsRefreshed;

        /// <summary>The token the flag server gives for server-side experiments; null while it has given none.</summary>
        string? ServerTriggerToken { get; }

        /// <summary>The token that names the experiments of the flags in force; null while there is none.</summary>
        string? ExperimentToken { get; }

        /// <summary>
        /// Fetches the latest flags and tells whether they differ from the ones in force or checked out.
        /// </summary>
        PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails();

        /// <summary>Fetches the latest flags and puts them in force.</summary>
        void Refresh();
    }
}
