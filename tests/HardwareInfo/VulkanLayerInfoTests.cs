using System.Collections.Generic;
using System.Linq;
using Google.Hpe.HardwareInfo;
using Xunit;

namespace Google.Hpe.Service.Tests.HardwareInfo;

public sealed class VulkanLayerInfoTests
{
    [Fact]
    public void ReadsTheDisableVariableOfEachLayerThatDeclaresOne()
    {
        var single = VulkanLayerInfo.ReadManifest(
            """{"file_format_version":"1.0.0","layer":{"name":"VK_LAYER_A","disable_environment":{"DISABLE_A":"1"}}}""");
        Assert.Equal(new[] { ("VK_LAYER_A", new KeyValuePair<string, string>("DISABLE_A", "1")) }, single);

        var many = VulkanLayerInfo.ReadManifest(
            """
            {"layers":[
              {"name":"VK_LAYER_B","disable_environment":{"NO_B":"yes"}},
              {"name":"VK_LAYER_C"},
              {"name":"VK_LAYER_D","disable_environment":{}}
            ]}
            """);
        Assert.Equal(new[] { "VK_LAYER_B" }, many.Select(l => l.LayerName));
        Assert.Equal("yes", many.Single().DisableVariable.Value);
    }
}
