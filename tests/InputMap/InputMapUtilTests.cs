using Google.Hpe.Service.InputMap;
using Google.Hpe.Shared.V1;
using Xunit;
using ClientProtos = Google.Hpe.Service.Protos;

namespace Google.Hpe.Service.Tests.InputMap;

public sealed class InputMapUtilTests
{
    private static ScreenPositionRatio At(string x) => new() { XPositionRatio = x, YPositionRatio = x };

    private static Shared.V1.InputMap MapWithTouchControl() => new()
    {
        InputMapId = new InputIdentifier { InputProvider = InputProvider.Google },
        InputGroups =
        {
            new InputGroup
            {
                GroupLabel = "Move",
                InputGroupId = new InputIdentifier { InputProvider = InputProvider.Google },
                InputActions =
                {
                    new InputAction
                    {
                        ActionLabel = "Jump",
                        InputActionId = new InputIdentifier { InputProvider = InputProvider.Google },
                        InputControls = new InputControls { Keycodes = { 62 } },
                        PlatformSimulatedTouchControls = new PlatformSimulatedTouchControls
                        {
                            ControlPositions = { At("legacy") },
                            PositionsByAspectRatios =
                            {
                                new PositionsByAspectRatio
                                {
                                    AspectRatio = ScreenAspectRatio.AspectRatioSixteenByNine,
                                    ControlPositions = { At("16:9") },
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    [Fact]
    public void ClientMapTakesThePositionsOfTheRequestedAspectRatioElseTheLegacyOnes()
    {
        string positions(ClientProtos.ScreenAspectRatio ratio) =>
            InputMapUtil.ConvertInputMap(MapWithTouchControl(), ratio)
                .InputGroups[0].InputActions[0].PlatformSimulatedTouchControls.ControlPositions.Single().XPositionRatio;

        Assert.Equal("16:9", positions(ClientProtos.ScreenAspectRatio.AspectRatioSixteenByNine));
        Assert.Equal("legacy", positions(ClientProtos.ScreenAspectRatio.AspectRatioFourByThree));
    }
}
