using Google.Hpe.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class ArgumentStringBuilderTests
{
    [Fact]
    public void PlainArgumentsAreJoinedAsIs()
    {
        var args = new ArgumentStringBuilder();
        args.Append("shell");
        args.Append("--mem=4096");
        args.Append(@"C:\dir\file.img");
        args.Append(null);

        Assert.Equal(@"shell --mem=4096 C:\dir\file.img", args.ToString());
    }

    [Theory]
    [InlineData(@"C:\Program Files\app.exe", @"""C:\Program Files\app.exe""")]
    [InlineData("", @"""""")]
    [InlineData(@"say ""hi""", @"""say \""hi\""""")]
    [InlineData(@"--rwdisk=""C:\\x""", @"""--rwdisk=\""C:\\x\""""")]
    [InlineData(@"C:\a b\", @"""C:\a b\\""")]
    public void ArgumentsWithSpacesOrQuotesAreQuotedAndEscaped(string argument, string expected)
    {
        var args = new ArgumentStringBuilder();
        args.Append(argument);

        Assert.Equal(expected, args.ToString());
    }
}
