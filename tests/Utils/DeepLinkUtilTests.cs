using Google.Play.Games.Service.Util;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public sealed class DeepLinkUtilTests
{
    [Fact]
    public void ParsesTheQueryOfProgramDeepLinksOnly()
    {
        var link = DeepLinkUtil.ParseDeepLinkFromUrl(
            "googleplaygames://deeplink/details?id=com.example.game&referrer=utm%20source" +
            "&document_referrer=https%3A%2F%2Fexample.com&source_path=/store&install=true");

        Assert.NotNull(link);
        Assert.Equal("deeplink/details", link!.Path);
        Assert.Equal("com.example.game", link.PackageName);
        Assert.Equal("utm source", link.Referrer);
        Assert.Equal("https://example.com", link.DocumentReferrer);
        Assert.Equal("/store", link.SourcePath);
        Assert.True(link.InstallationIntentContained);
        Assert.False(link.ForHypervisorContinuation);

        var bare = DeepLinkUtil.ParseDeepLinkFromUrl("googleplaygames://deeplink/home");
        Assert.Equal(("", ""), (bare!.PackageName, bare.Referrer));

        Assert.Null(DeepLinkUtil.ParseDeepLinkFromUrl("https://play.google.com/store?id=x"));
        Assert.Null(DeepLinkUtil.ParseDeepLinkFromUrl("not a url"));
        Assert.Null(DeepLinkUtil.ParseDeepLinkFromUrl(null));
    }
}
