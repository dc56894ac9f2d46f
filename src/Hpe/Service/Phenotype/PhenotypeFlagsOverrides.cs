using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Phenotype
{
    /// <summary>The overrides of the file given at start (<c>/flagsoverride</c>), read anew on each fetch.</summary>
    public sealed class PhenotypeFlagsOverrides : IPhenotypeFlagsOverrides
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IPhenotypeFlagsOverridesReader _reader;
        private readonly string? _userAccountId;
        private readonly string? _overridesPath;

        /// <param name="reader">Reads the file.</param>
        /// <param name="userAccountId">The account whose flags are overridden; null for the device's.</param>
        /// <param name="overridesPath">The file; null when the program was given none.</param>
        public PhenotypeFlagsOverrides(
            IPhenotypeFlagsOverridesReader reader, string? userAccountId, string? overridesPath)
        {
            _reader = Require.NotNull(reader);
            _userAccountId = userAccountId;
            _overridesPath = overridesPath;
        }

        /// <inheritdoc />
        public bool HasOverridesFile => _overridesPath != null;

        /// <inheritdoc />
        public ExperimentFlagSnapshot.Types.Features? Read()
        {
            if (_overridesPath == null)
            {
                return null;
            }
            var overrides = _reader.Read(_overridesPath);
            _log.Info($"flag overrides for {_userAccountId ?? "the device"} read from {_overridesPath}.");
            return overrides;
        }
    }
}
