using Xunit;

namespace Google.Hpe.Service.Tests.Logging;

/// <summary>
/// The logger's writers, level and the log-rotation threshold are process-wide, so the tests
/// that change them run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LoggingCollection
{
    public const string Name = "Logging state";
}
