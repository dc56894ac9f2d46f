/*
 * Multi-window check that ignores both of its inputs and always reports the feature as disabled.
 */
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Util;

public sealed class NoOpMultiWindowFlags : IMultiWindowFlags
{
    public bool IsMultiWindowEnabled(ExperimentFlagSnapshot.Types.Features.Types.MultiWindowFeature multiWindowFeature,
        GraphicsApiType graphicsApiType)
    {
        return false;
    }
}
