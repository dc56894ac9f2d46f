using Google.Hpe.Service.Tests.Support;
using Xunit;

namespace Google.Hpe.Scoping.Tests;

/// <summary>
/// The program stages are process-wide singletons, so their order is checked where they are activated, once for
/// every test that needs them.
/// </summary>
public class ProgramStagesTests
{
    [Fact]
    public Task StagesActivateInOrder_AndModulesWaitForTheirStage() => ProgramStages.ActivateAllAsync();
}
