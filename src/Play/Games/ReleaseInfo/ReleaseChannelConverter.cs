using Google.Play.Games.Metrics;

namespace Google.Play.Games.ReleaseInfo;

/// <summary>
/// Gives the release channel a build reports under, from its update channel.
/// </summary>
public static class ReleaseChannelConverter
{
    /// <summary>
    /// Each update channel maps to the release channel of the same name. An unknown update channel
    /// is <see cref="ReleaseChannel.Dev"/> for a developer build, otherwise
    /// <see cref="ReleaseChannel.ProductionFang"/> for a public build and
    /// <see cref="ReleaseChannel.Custom"/> for any other build.
    /// </summary>
    public static ReleaseChannel GetReleaseChannel(OmahaChannel omahaChannel, bool isPublicBuild, bool isDev)
    {
        if (omahaChannel == OmahaChannel.Unknown)
        {
            if (isDev) return ReleaseChannel.Dev;
            return isPublicBuild ? ReleaseChannel.ProductionFang : ReleaseChannel.Custom;
        }

        return Enum.TryParse(omahaChannel.ToString(), out ReleaseChannel releaseChannel)
            ? releaseChannel
            : ReleaseChannel.Custom;
    }
}
