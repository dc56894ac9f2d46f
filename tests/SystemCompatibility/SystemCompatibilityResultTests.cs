using Google.Hpe.Service.SystemCompatibility;
using Xunit;

namespace Google.Hpe.Service.Tests.SystemCompatibility;

public sealed class SystemCompatibilityResultTests
{
    [Fact]
    public void VirtualizationChecksDecideWhatTheLaunchDoes()
    {
        // A running hypervisor is enough, even though firmware virtualization then reads as off.
        Assert.True(SystemCompatibilityResult.FromVirtualization(hypervisorPresent: true, false).IsSuccessful());

        // Virtualization on in the firmware but no hypervisor: the hypervisor is to be turned on.
        var noHypervisor = SystemCompatibilityResult.FromVirtualization(false, virtualizationFirmwareEnabled: true);
        Assert.False(noHypervisor.IsSuccessful());
        Assert.True(noHypervisor.RequestsEnableHypervisor());
        Assert.False(noHypervisor.IsVirtualizationStartupBlocker());

        // Virtualization off in the firmware: a startup blocker, which turning on the hypervisor can't mend.
        var firmwareOff = SystemCompatibilityResult.FromVirtualization(false, false);
        Assert.False(firmwareOff.IsSuccessful());
        Assert.True(firmwareOff.IsVirtualizationStartupBlocker());
        Assert.False(firmwareOff.RequestsEnableHypervisor());
    }
}
