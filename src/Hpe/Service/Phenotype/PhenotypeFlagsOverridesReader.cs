using System.IO;
using Google.Hpe.Shared.V1;
using Google.Protobuf;

namespace Google.Hpe.Service.Phenotype
{
    /// <inheritdoc />
    public sealed class PhenotypeFlagsOverridesReader : IPhenotypeFlagsOverridesReader
    {
        /// <inheritdoc />
        public ExperimentFlagSnapshot.Types.Features Read(string path) =>
            JsonParser.Default.Parse<ExperimentFlagSnapshot.Types.Features>(File.ReadAllText(path));
    }
}
