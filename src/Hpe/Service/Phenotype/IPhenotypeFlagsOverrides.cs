using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.Phenotype
{
    /// <summary>The local overrides of the experiment flags, which win over the flags' default values.</summary>
    public interface IPhenotypeFlagsOverrides
    {
        /// <summary>Whether the program was given a file of overrides.</summary>
        bool HasOverridesFile { get; }

        /// <summary>
        /// The overrides as they are now in the file; null when the program was given none. Throws when the file
        /// can't be read or parsed.
        /// </summary>
        ExperimentFlagSnapshot.Types.Features? Read();
    }
}
