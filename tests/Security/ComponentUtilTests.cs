using Google.Hpe.Service.Security.Signals;
using Xunit;

namespace Google.Hpe.Service.Tests.Security;

public class ComponentUtilTests
{
    [Theory]
    [InlineData(Component.Service, 1)]
    [InlineData(Component.Emulator, 2)]
    [InlineData(Component.Client, 3)]
    [InlineData(Component.Android, 4)]
    public void SingleComponentsRoundTripThroughTheirZoneIds(Component component, int zone)
    {
        Assert.Equal(zone, component.ConvertComponentToZoneId());
        Assert.Equal(component, zone.ConvertZoneIdToComponent());
    }

    [Fact]
    public void CompositeOrUnknownValuesMapToZeroAndUnspecified()
    {
        Assert.Equal(0, (Component.Service | Component.Android).ConvertComponentToZoneId());
        Assert.Equal(0, Component.Unspecified.ConvertComponentToZoneId());
        Assert.Equal(Component.Unspecified, 0.ConvertZoneIdToComponent());
        Assert.Equal(Component.Unspecified, 5.ConvertZoneIdToComponent());
    }
}
