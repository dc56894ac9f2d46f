using Google.Hpe.Service.V1;
using Xunit;
using KiwiDisplayRatio = Google.Hpe.Service.V1.KiwiVmState.Types.DisplayRatio;
using SurfaceDisplayRatio = Google.Hpe.Service.V1.KiwiVmDisplayState.Types.DisplayRatio;

namespace Google.Hpe.Service.Tests.Protos;

public class DisplayRatioTests
{
    [Theory]
    [InlineData(SurfaceDisplayRatio._16By9, KiwiDisplayRatio.Landscape16X9)]
    [InlineData(SurfaceDisplayRatio._16By10, KiwiDisplayRatio._16By10)]
    [InlineData(SurfaceDisplayRatio._21By9, KiwiDisplayRatio._21By9)]
    [InlineData(SurfaceDisplayRatio._3By2, KiwiDisplayRatio._3By2)]
    [InlineData(SurfaceDisplayRatio._9By16, KiwiDisplayRatio.Portrait9X16)]
    [InlineData(SurfaceDisplayRatio.Default, KiwiDisplayRatio.Native)]
    [InlineData(SurfaceDisplayRatio.Unspecified, KiwiDisplayRatio.Unspecified)]
    public void MenuRatiosMapToTheVmRatioAndBack(SurfaceDisplayRatio surface, KiwiDisplayRatio kiwi)
    {
        Assert.Equal(kiwi, surface.ToKiwiDisplayRatio());
        Assert.Equal(surface, kiwi.ToSurfaceDisplayRatio());
    }

    [Fact]
    public void RatioShapes()
    {
        Assert.Equal(16f / 9f, KiwiDisplayRatio.Native.ToFloat());
        Assert.Equal(4f / 3f, KiwiDisplayRatio._4By3.ToFloat());
        Assert.Equal(9f / 16f, KiwiDisplayRatio.Portrait9X16.ToFloat());

        Assert.True(KiwiDisplayRatio._21By9.IsLandscape());
        Assert.False(KiwiDisplayRatio.Portrait9X16.IsLandscape());
        Assert.False(KiwiDisplayRatio.Unspecified.IsLandscape());
    }
}
