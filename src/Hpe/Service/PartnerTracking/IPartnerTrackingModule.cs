/*
 * Declares a module bound to the Runnable stage that can show build info.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.PartnerTracking;

public interface IPartnerTrackingModule : IModule<Runnable>
{
    void ShowBuildInfo();
}
