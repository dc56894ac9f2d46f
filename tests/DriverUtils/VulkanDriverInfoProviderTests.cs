using System.IO;
using Google.Hpe.Service.DriverUtils.AmdDriverUtils;
using Xunit;

namespace Google.Hpe.Service.Tests.DriverUtils;

public sealed class VulkanDriverInfoProviderTests
{
    [Fact]
    public void AddsTheManifestsOfDriverFoldersThatNoRegistryEntryNames()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var registeredFolder = Directory.CreateDirectory(Path.Combine(root, "registered")).FullName;
        var missingFolder = Directory.CreateDirectory(Path.Combine(root, "missing")).FullName;
        var emptyFolder = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
        var registered = Path.Combine(registeredFolder, VulkanDriverInfoProvider.AmdManifestFileName);
        var missing = Path.Combine(missingFolder, VulkanDriverInfoProvider.AmdManifestFileName);
        File.WriteAllText(registered, "{}");
        File.WriteAllText(missing, "{}");

        var found = VulkanDriverInfoProvider.FindUnregisteredManifests(
            new[] { registeredFolder, missingFolder, missingFolder, emptyFolder }, new[] { registered });

        Assert.Equal(new[] { missing }, found);
    }

    [Fact]
    public void AppendsToTheLoadersListOnlyThePathsItLacks()
    {
        Assert.Equal(@"C:\a.json", VulkanDriverInfoProvider.AppendPaths(null, new[] { @"C:\a.json" }));
        Assert.Equal(@"C:\a.json;C:\b.json",
            VulkanDriverInfoProvider.AppendPaths(@"C:\a.json;", new[] { @"c:\A.json", @"C:\b.json" }));
    }
}
