using Google.Play.Games.ShellUtils;
using Xunit;

namespace Google.Hpe.Service.Tests.ShellUtils;

public class ShellUtilsTests
{
    [Fact]
    public void NormalizedPathComposesUnicodeAndResolvesOnlyFullyQualifiedPaths()
    {
        string root = Path.GetTempPath();
        NormalizedPath path = Path.Combine(root, "games", "..", ".", "Cafe\u0301.lnk");
        Assert.Equal(Path.Combine(root, "Caf\u00e9.lnk"), (string?)path);

        const string link = "googleplaygames://launch/?id=com.example&lid=1";
        Assert.Equal(link, ((NormalizedPath)link).Value);
        Assert.Equal(Path.Combine("..", "a.lnk"), ((NormalizedPath)Path.Combine("..", "a.lnk")).Value);
        Assert.Null(((NormalizedPath)(string?)null).Value);
    }

    [Fact]
    public void IconFileHoldsThePngBehindOneEntry()
    {
        var png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };

        byte[] icon = ShortcutUtil.WrapPngAsIcon(png, 256, 48);

        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, icon[..6]);
        Assert.Equal(0, icon[6]); // 256 is written as 0
        Assert.Equal(48, icon[7]);
        Assert.Equal(32, BitConverter.ToUInt16(icon, 12));
        Assert.Equal(png.Length, BitConverter.ToInt32(icon, 14));
        Assert.Equal(22, BitConverter.ToInt32(icon, 18));
        Assert.Equal(png, icon[22..]);
    }

    [Fact]
    public void FailuresMapToShortcutResults()
    {
        Assert.Equal(ShortcutResult.AccessDenied, ShortcutUtil.ResultOf(unchecked((int)0x80070005)));
        Assert.Equal(ShortcutResult.PathNotFound, ShortcutUtil.ResultOf(unchecked((int)0x80070003)));
        Assert.Equal(ShortcutResult.PathTooLong, ShortcutUtil.ResultOf(unchecked((int)0x800700CE)));
        Assert.Equal(ShortcutResult.DiskFull, ShortcutUtil.ResultOf(unchecked((int)0x80070070)));
        Assert.Equal(ShortcutResult.GenericError, ShortcutUtil.ResultOf(unchecked((int)0x80004005)));
    }
}
