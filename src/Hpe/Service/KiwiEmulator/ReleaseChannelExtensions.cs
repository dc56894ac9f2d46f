using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// The metrics group the emulator reports a build's metrics under, by the audience of its release channel.
    /// </summary>
    public static class ReleaseChannelExtensions
    {
        /// <summary>
        /// "prod" for the public channel; "dogfood" for the channels of early users (the update channels the
        /// consumer edition labels Dogfood, and Teamfood); "internal" for the internal, testing and next-release
        /// channels; "dev" for developer, master and custom builds and unknown channels.
        /// </summary>
        public static string GetMetricGroup(this ReleaseChannel releaseChannel) => releaseChannel switch
        {
            ReleaseChannel.ProductionFang => "prod",
            ReleaseChannel.Beta or ReleaseChannel.Canary or ReleaseChannel.Teamfood => "dogfood",
            ReleaseChannel.InternalDaily or ReleaseChannel.InternalWeekly or ReleaseChannel.InternalProdMirror
                or ReleaseChannel.InternalCandidate or ReleaseChannel.InternalEarlyAccess
                or ReleaseChannel.InternalExperimental or ReleaseChannel.TestingInternal
                or ReleaseChannel.TestingInternalDaily or ReleaseChannel.TestingProd
                or ReleaseChannel.TestingProdDaily or ReleaseChannel.ReleaseVerification
                or ReleaseChannel.FangNext or ReleaseChannel.PaladinNext => "internal",
            _ => "dev",
        };
    }
}
