using System.Reflection;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.HardwareInfo.API;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.RuntimeSettings.RuntimeSettingsModuleState.Types;

namespace Google.Hpe.Service.Tests.SystemSettings;

[Collection(ProgramStages.Name)]
public class GraphicsStackOverrideTests
{
    /// <summary>The machine's graphics: Vulkan is supported, no adapter is listed; the rest as the host stand-in.</summary>
    public class VulkanMachine : DispatchProxy
    {
        private readonly IHardwareInfoModule _host = HostStandIn.Of<IHardwareInfoModule>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(IHardwareInfoModule.GetVulkanSupportAsync) =>
                Task.FromResult(new VulkanSupport(SupportLevel.Supported, default)),
            nameof(IHardwareInfoModule.GetGpuAdaptersAsync) =>
                Task.FromResult<IReadOnlyCollection<GpuAdapter>>(Array.Empty<GpuAdapter>()),
            _ => targetMethod!.Invoke(_host, args),
        };
    }

    [Fact]
    public async Task TheTraysGuestAngleVulkanChoiceLaunchesTheEmulatorOnVulkan()
    {
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.RemoveAll<IHardwareInfoModule>();
            services.AddSingleton(DispatchProxy.Create<IHardwareInfoModule, VulkanMachine>());
        });
        var runtimeSettings = provider.GetService<IRuntimeSettingsModule>();
        var systemSettings = provider.GetService<ISystemSettingsModule>();
        await ProgramStages.ActivateAllAsync();

        // The tray's "Graphics Stack Override" item stores the choice; the next emulator launch's graphics setting
        // (GraphicsSettingsAdapter, whose RAM reading needs Windows) picks the stack from it.
        runtimeSettings.GraphicsStackOverrideMode = GraphicsStackOverrideMode.GuestAngleVulkan;
        var policy = await systemSettings.DetermineGraphicsStackAndGpuAsync(runtimeSettings.GraphicsStackOverrideMode,
            false, runtimeSettings.VulkanDeviceOverrideLuid).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(GraphicsApiType.Vulkan, policy.SelectionInfo.GraphicsApiType);
        Assert.Equal(GraphicsStackSelectionReason.NativeVulkanSelected, policy.SelectionInfo.SelectionReason);
    }
}
