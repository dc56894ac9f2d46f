using Google.Play.Games.Logging;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public sealed class CompatibilityFixerTests
{
    [Theory]
    [InlineData("~ WINXPSP3", true, null)]
    [InlineData("~ HIGHDPIAWARE", false, "~ HIGHDPIAWARE")]
    public void StripsOnlyOsVersionLayers(string layers, bool changed, string? expected)
    {
        Assert.Equal(changed, CompatibilityFixer.TryStripLayers(layers, out var stripped));
        Assert.Equal(expected, stripped);
    }

    [Fact]
    public void EnvironmentVariableLosesOsVersionLayers()
    {
        var saved = Environment.GetEnvironmentVariable(CompatibilityFixer.CompatLayerVariable);
        try
        {
            Environment.SetEnvironmentVariable(CompatibilityFixer.CompatLayerVariable, "WIN8RTM DISABLETHEMES");
            Assert.True(CompatibilityFixer.FixCompatLayerEnvironmentVariable());
            Assert.Equal("DISABLETHEMES", Environment.GetEnvironmentVariable(CompatibilityFixer.CompatLayerVariable));
            Assert.False(CompatibilityFixer.FixCompatLayerEnvironmentVariable());
        }
        finally
        {
            Environment.SetEnvironmentVariable(CompatibilityFixer.CompatLayerVariable, saved);
        }
    }

    [Fact]
    public void GpuPreferenceKeepsOtherSettings()
    {
        Assert.Equal("GpuPreference=2;SwapEffectUpgradeEnable=1;",
            CompatibilityFixer.WithSetting("GpuPreference=2;SwapEffectUpgradeEnable=0;", "SwapEffectUpgradeEnable", "1"));
        Assert.Equal("SwapEffectUpgradeEnable=1;",
            CompatibilityFixer.WithSetting(null, "SwapEffectUpgradeEnable", "1"));
    }
}
