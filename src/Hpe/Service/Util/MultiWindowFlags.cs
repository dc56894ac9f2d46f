/*
 * Decides whether the multi-window feature may be turned on. It refuses, logging a warning that
 * names the reason, when the feature flag message is absent, when its enable switch is off, or
 * when rendering uses Direct3D 11. Otherwise it returns true.
 */
using Google.Hpe.Shared.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Util;

public sealed class MultiWindowFlags : IMultiWindowFlags
{
    public bool IsMultiWindowEnabled(ExperimentFlagSnapshot.Types.Features.Types.MultiWindowFeature multiWindowFeature,
        GraphicsApiType graphicsApiType)
    {
        if (multiWindowFeature == null)
        {
            _log.Warn($"MultiWindow not enabled, due to missing phenotype flag");
            return false;
        }
        
        if (!multiWindowFeature.EnableMultiWindowFeature)
        {
            _log.Warn($"MultiWindow not enabled, phenotype flag explicitly turned off");
            return false;
        }

        // Only Direct3D 11 is rejected here; any other graphics API value passes.
        if (graphicsApiType == GraphicsApiType.Direct3D11)
        {
            _log.Warn($"MultiWindow not enabled, unsupported D3D graphics api");
            return false;
        }

        return true;
    }
    
    private static readonly Logger _log = Logger.ForEnclosingType();
}
