using Google.Play.Games.Feedback.LogFilesCollectors;
using Xunit;

namespace Google.Hpe.Service.Tests.Feedback;

public sealed class PiiRedactorTests
{
    private readonly PiiRedactor _redactor = new PiiRedactor();

    [Fact]
    public void RedactsEmailsUserNamesInPathsAndMachineLinesButKeepsTheRest()
    {
        string text =
            "12:00 Signed in as jane.doe+test@example.co.uk on retry 3\n" +
            @"Loaded C:\Users\Jane Doe\AppData\Local\Game\settings.json" + "\n" +
            @"Json path ""D:\\Users\\jdoe\\Temp"" and c:/users/jdoe/x.log" + "\n" +
            @"Shared C:\Users\Public\Documents stays" + "\n" +
            "   Machine name: DESKTOP-1234\n" +
            "Version 1.2.3 at http://localhost:8080/path";

        string redacted = _redactor.Redact(text);

        Assert.Equal(
            "12:00 Signed in as <redacted> on retry 3\n" +
            @"Loaded C:\Users\<redacted>\AppData\Local\Game\settings.json" + "\n" +
            @"Json path ""D:\\Users\\<redacted>\\Temp"" and c:/users/<redacted>/x.log" + "\n" +
            @"Shared C:\Users\Public\Documents stays" + "\n" +
            "   Machine name: <redacted>\n" +
            "Version 1.2.3 at http://localhost:8080/path",
            redacted);
    }

    [Fact]
    public void VulkanInfoAlsoLosesTheDeviceIds()
    {
        string report =
            "deviceName = NVIDIA GeForce RTX 3060\n" +
            "deviceUUID = 12345678-1234-1234-1234-123456789abc\n" +
            "deviceLUID = 0a0b0c0d-00000000\n" +
            @"ICD: C:\Users\jdoe\vk.json";

        Assert.Equal(
            "deviceName = NVIDIA GeForce RTX 3060\n" +
            "deviceUUID = <redacted>\n" +
            "deviceLUID = <redacted>\n" +
            @"ICD: C:\Users\<redacted>\vk.json",
            _redactor.RedactVulkanInfo(report));
    }
}
