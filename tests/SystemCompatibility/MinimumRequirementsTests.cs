using Google.Hpe.Service.SystemCompatibility;
using Google.Play.Games.HardwareAssessor;
using Xunit;

namespace Google.Hpe.Service.Tests.SystemCompatibility;

/// <summary>
/// The client's state reads its enough-cores and enough-RAM flags and its restart prompts from the compatibility
/// result: the requirements the machine misses, and whether a restart is required or only requested.
/// </summary>
public sealed class MinimumRequirementsTests
{
    [Fact]
    public void MissedRequirementsComeFromTheSpec_AndPartsWindowsDidNotTellFailNone()
    {
        Assert.Empty(SystemCompatibilityController.GetMinReqFailReasons(
            new SystemSpec { NumPhysicalCores = 4, NumLogicalCores = 8, SystemMemoryMb = 7900 }));
        Assert.Equal(
            new[]
            {
                MinimumRequirementFailReason.MinCpuCoresNotMet, MinimumRequirementFailReason.IdealCpuCoresNotMet,
                MinimumRequirementFailReason.MinRamNotMet,
            },
            SystemCompatibilityController.GetMinReqFailReasons(
                new SystemSpec { NumPhysicalCores = 2, NumLogicalCores = 4, SystemMemoryMb = 4096 }));
        Assert.Empty(SystemCompatibilityController.GetMinReqFailReasons(new SystemSpec()));
    }

    [Fact]
    public void ARestartIsRequiredOnlyOnFailure_AndRequestedOnlyOnSuccessWithAnUnverifiedHypervisor()
    {
        var unverified = new HardwareAssessment
        {
            MinReqFailReasons = new[] { MinimumRequirementFailReason.HypervisorUnverifiedPastRestart },
        };
        var requested = new SystemCompatibilityResult(IncompatibilityReason.None) { Assessment = unverified };
        Assert.True(requested.RequestsRestart());
        Assert.False(requested.RequiresRestart());

        var required = new SystemCompatibilityResult(IncompatibilityReason.RestartRequired) { Assessment = unverified };
        Assert.True(required.RequiresRestart());
        Assert.False(required.RequestsRestart());

        Assert.False(SystemCompatibilityResult.Success.RequestsRestart());
    }
}
