using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.Phenotype
{
    /// <summary>Reads a file of experiment flag overrides.</summary>
    public interface IPhenotypeFlagsOverridesReader
    {
        /// <summary>
        /// The overrides in the file at <paramref name="path"/>: the flags' JSON form (the protobuf JSON mapping of
        /// the features message), such as <c>{"kiwiEmulatorFeature": {"enableDataWipeDialog": true}}</c>. Throws
        /// when the file can't be read or parsed.
        /// </summary>
        ExperimentFlagSnapshot.Types.Features Read(string path);
    }
}
