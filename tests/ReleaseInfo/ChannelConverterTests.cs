using Google.Play.Games.Metrics;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.ReleaseInfo;
using Xunit;

namespace Google.Hpe.Service.Tests.ReleaseInfo;

public class ChannelConverterTests
{
    private const string AppId = "test-app-id";

    [Theory]
    [InlineData("", "", true, OmahaChannel.Dev)]
    [InlineData("", "beta", false, OmahaChannel.Unknown)]
    [InlineData(AppId, "", false, OmahaChannel.ProductionFang)]
    [InlineData(AppId, "internal-daily", false, OmahaChannel.InternalDaily)]
    [InlineData(AppId, "5", false, OmahaChannel.Unknown)]
    [InlineData(AppId, "dev", true, OmahaChannel.Unknown)]
    public void ChannelComesFromAppIdAndCohort(string appId, string cohort, bool isDev, OmahaChannel expected)
    {
        Assert.Equal(expected, OmahaChannelConverter.ComputeOmahaChannel(appId, cohort, isDev));
    }

    [Fact]
    public void CohortOfTheApValueGivesTheReleaseChannel()
    {
        var ap = ApValue.Parse("internal-daily-AUDISABLED");
        var channel = OmahaChannelConverter.ComputeOmahaChannel(AppId, ap.Cohort, isDev: false);

        Assert.False(ap.IsAutoUpdateEnabled);
        Assert.False(ap.IsAutoUpdateDisabledLegacy);
        Assert.Equal(ReleaseChannel.InternalDaily,
            ReleaseChannelConverter.GetReleaseChannel(channel, isPublicBuild: false, isDev: false));
        Assert.True(ApValue.Parse("beta-noupdate").IsAutoUpdateDisabledLegacy);
        Assert.Equal(ReleaseChannel.Custom,
            ReleaseChannelConverter.GetReleaseChannel(OmahaChannel.Unknown, isPublicBuild: false, isDev: false));
        Assert.Equal(ReleaseChannel.Dev,
            ReleaseChannelConverter.GetReleaseChannel(OmahaChannel.Unknown, isPublicBuild: false, isDev: true));
    }
}
