using System.ComponentModel;
using System.Diagnostics;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Play.Games.HardwareAssessor;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.SystemCompatibility;

[Collection(ProgramStages.Name)]
public sealed class SystemCompatibilityControllerTests
{
    [Fact]
    public async Task TheHypervisorIsTurnedOnByDismElevated_AndADeclinedOrFailedChangeAsksNoRestart()
    {
        var processes = new ProcessLaunch();
        await using var provider = BssServiceProviderTests.Create(
            services => services.AddSingleton<IProcessUtil>(processes));
        var module = provider.GetService<ISystemCompatibilityModule>();
        await ProgramStages.ActivateAllAsync();
        Task<SystemCompatibilityResult> EnableAsync(SystemCompatibilityResult result) =>
            new Host().WhenActive(module.GetController()).AsyncReturn((c, _) => c.EnableHypervisorAsync(result));

        // The user declines the elevation prompt: the hypervisor stays off, and no restart would turn it on.
        var hypervisorOff = new SystemCompatibilityResult(IncompatibilityReason.HypervisorNotEnabled);
        Assert.Same(hypervisorOff, await EnableAsync(hypervisorOff));
        var dism = Assert.Single(processes.Started);
        Assert.Equal(("dism.exe", "runas", true), (dism.FileName, dism.Verb, dism.UseShellExecute));
        Assert.StartsWith("/Online /Enable-Feature /FeatureName:VirtualMachinePlatform ", dism.Arguments);

        // The Windows hypervisor runs without its platform, so the platform is asked for: DISM fails, and the result
        // stands.
        var platformAsked = new SystemCompatibilityResult(IncompatibilityReason.None)
        {
            Assessment = new HardwareAssessment { CurrentOrDesiredHypervisor = HypervisorType.Hyperv },
        };
        Assert.Same(platformAsked, await EnableAsync(platformAsked));
        Assert.Contains("/FeatureName:HypervisorPlatform ", processes.Started[1].Arguments);
        Assert.False(module.ObservableSystemCompatibilityState.GetCurrentState().RequiresRestart());

        // With the platform on, nothing is turned on.
        var platformOn = new SystemCompatibilityResult(IncompatibilityReason.None)
        {
            Assessment = new HardwareAssessment { CurrentOrDesiredHypervisor = HypervisorType.WindowsHypervisorPlatform },
        };
        Assert.Same(platformOn, await EnableAsync(platformOn));
        Assert.Equal(2, processes.Started.Count);
    }

    /// <summary>
    /// Launches in Windows' place: the first is declined at the elevation prompt, the others run a command that
    /// fails as DISM does with a bad parameter.
    /// </summary>
    private sealed class ProcessLaunch : IProcessUtil
    {
        public List<ProcessStartInfo> Started { get; } = new();

        public Process? StartWithFocus(ProcessStartInfo startInfo, out bool tookForeground)
        {
            Started.Add(startInfo);
            tookForeground = false;
            return Started.Count == 1
                ? throw new Win32Exception(1223)
                : Process.Start(OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("cmd.exe", "/c exit 87")
                    : new ProcessStartInfo("/bin/sh", "-c \"exit 87\""));
        }
    }

    private sealed class Host : Module<Runnable>
    {
    }
}
