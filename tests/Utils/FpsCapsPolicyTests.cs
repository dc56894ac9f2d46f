using System.Collections.Generic;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Play.Games.HardwareAssessor;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class FpsCapsPolicyTests
{
    private static GameSetting Cap(int cap) =>
        new() { FpsCapSetting = new GameSetting.Types.FpsCapSetting { FpsCap = cap } };

    [Fact]
    public void ASavedCapIsHonouredOnlyWhenOfferedElseTheTierDefaultApplies()
    {
        var caps = new List<int> { 30, 60, 120 };
        Assert.Equal(120, FpsCapsPolicy.GetFpsCap(Tier.Tier3, caps, Cap(120)));
        Assert.Equal(60, FpsCapsPolicy.GetFpsCap(Tier.Gold, caps, Cap(90)));
        Assert.Equal(30, FpsCapsPolicy.GetFpsCap(Tier.Tier3, caps, null));
        Assert.Equal(30, FpsCapsPolicy.GetFpsCap(Tier.Platinum, new List<int> { 30, 50 }, null));
        Assert.Equal(0, FpsCapsPolicy.GetFpsCap(Tier.Gold, new List<int>(), Cap(60)));
    }

    [Fact]
    public void UnlistedRefreshRatesOfferTheirDivisorsFromThirtyAndThemselves()
    {
        Assert.Equal(new List<int> { 30, 60, 90, 120, 240 }, FpsCapsPolicy.GetAvailableFpsCapOptions(240));
        Assert.Equal(new List<int> { 30, 50 }, FpsCapsPolicy.GetAvailableFpsCapOptions(50));
        Assert.Equal(new List<int> { 30, 36, 48, 60, 144 }, FpsCapsPolicy.GetAvailableFpsCapOptions(144));
        Assert.Empty(FpsCapsPolicy.GetAvailableFpsCapOptions(0));
    }
}
