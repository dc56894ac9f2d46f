using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Tests.Service;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using GraphicsStackOverrideMode = Google.Hpe.Service.RuntimeSettings.RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode;

namespace Google.Hpe.Service.Tests.RuntimeSettings;

public class RuntimeSettingsModuleTests
{
    [Fact]
    public async Task TrayOverridesAndTheScanDeadlineAreStillInForceAfterARestart_AndAClearedOneStaysCleared()
    {
        IDataStore dataStore;
        await using (var provider = BssServiceProviderTests.Create())
        {
            var settings = provider.GetService<IRuntimeSettingsModule>();
            settings.GraphicsStackOverrideMode = GraphicsStackOverrideMode.GuestAngleVulkan;
            settings.RefreshRateOverride = 120;
            settings.ChangeLayerUse("VK_LAYER_overlay", true);
            settings.EarliestSecurityScanTimestampMs = 1_700_000_000_000;
            settings.VulkanDeviceOverrideLuid = 42;
            settings.VulkanDeviceOverrideLuid = null;
            dataStore = provider.GetService<IDataStore>();
            // As at exit.
            await provider.GetService<IStatePersister>().FinalizePersistenceAsync();
        }

        await using var restarted = BssServiceProviderTests.Create(services => services.AddSingleton(dataStore));
        var restored = restarted.GetService<IRuntimeSettingsModule>();

        Assert.Equal(GraphicsStackOverrideMode.GuestAngleVulkan, restored.GraphicsStackOverrideMode);
        Assert.Equal(120u, restored.RefreshRateOverride);
        Assert.True(restored.IsVulkanInstanceLayerEnabled("vk_layer_OVERLAY"));
        Assert.Equal(1_700_000_000_000, restored.EarliestSecurityScanTimestampMs);
        Assert.Null(restored.VulkanDeviceOverrideLuid);
    }
}
