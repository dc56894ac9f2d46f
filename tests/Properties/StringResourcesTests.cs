using System.Globalization;
using Google.Play.Games.Service.Resources;
using Xunit;

namespace Google.Hpe.Service.Tests.Properties;

public class StringResourcesTests
{
    [Fact]
    public void PropertiesReadTheirTextFromTheEmbeddedTable()
    {
        Assert.Equal("Exit", StringResources.TrayIconExitItem);
        Assert.Contains("{ERROR_CODE}", StringResources.GenericErrorWithErrorCodeDialogText_v2025);
    }

    [Theory]
    [InlineData("ApplicationName")]
    [InlineData("ExitingText_v2025")]
    [InlineData("DeveloperEditionName")]
    [InlineData("ExitingEmulatorText")]
    public void NamesTheStartupEnvironmentLooksUpResolveInAnyCulture(string resourceName)
    {
        // The environment looks these up by name; a culture without its own table falls back to
        // the neutral one.
        Assert.False(string.IsNullOrEmpty(
            StringResources.ResourceManager.GetString(resourceName, CultureInfo.GetCultureInfo("fr-FR"))));
    }
}
