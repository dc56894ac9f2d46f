using System;
using Google.Hpe.Service.Launch;
using Xunit;

namespace Google.Hpe.Service.Tests.Launch;

public sealed class LaunchArgsTests
{
    [Fact]
    public void ReadsEachFlagCaseInsensitivelyAndOnlyWhenGivenWhole()
    {
        var none = new LaunchArgs(Array.Empty<string>());
        Assert.False(none.IsExit || none.IsBackground || none.IsUnlock || none.IsQuiet || none.IsTest ||
                     none.IsAutoUpdateRestart || none.IsTrayOrSilent);
        Assert.True(none.IsCrashReportEnabled);

        Assert.True(new LaunchArgs(new[] { "--EXIT" }).IsExit);
        Assert.True(new LaunchArgs(new[] { "/test" }).IsTest);
        Assert.True(new LaunchArgs(new[] { "/autoupdaterestart" }).IsAutoUpdateRestart);
        Assert.False(new LaunchArgs(new[] { "/nocrashreport" }).IsCrashReportEnabled);
        Assert.False(new LaunchArgs(new[] { "/bgx", "--exit=1" }).IsBackground);
        Assert.False(new LaunchArgs(new[] { "--exit=1" }).IsExit);
    }

    [Fact]
    public void ReadsValuedFlagsAndDropsMalformedValues()
    {
        var args = new LaunchArgs(new[]
        {
            "/applynewversionresult=3", "/conversiondelay=90", "/flagsoverride=C:\\f.txt",
        });
        Assert.Equal(3, args.ApplyNewVersionResult);
        Assert.Equal(TimeSpan.FromSeconds(90), args.ConversionDelay);
        Assert.Equal("C:\\f.txt", args.FlagsOverridePath);

        var bad = new LaunchArgs(new[] { "/applynewversionresult=x", "/conversiondelay=-5", "/flagsoverride=" });
        Assert.Null(bad.ApplyNewVersionResult);
        Assert.Equal(TimeSpan.Zero, bad.ConversionDelay);
        Assert.Null(bad.FlagsOverridePath);
    }

    [Fact]
    public void TakesTheFirstProgramUrlAsProtocolUrlAndKeepsRawArgs()
    {
        var args = new LaunchArgs(new[]
        {
            "https://example.com", "googleplaygames://deeplink/details?id=a", "googleplaygames://uninstall/?id=b",
            "/gpt", "two words",
        });

        Assert.Equal("deeplink", args.ProtocolUrl!.Host);
        Assert.Contains("/gpt", args.RawArgs);
        Assert.Equal(5, args.RawArgs.Count);
        Assert.EndsWith("/gpt \"two words\"", args.CommandLine);
        Assert.Null(new LaunchArgs(new[] { "/bg" }).ProtocolUrl);
    }
}
