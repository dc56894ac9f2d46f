using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// A request to install a game; it carries the game's install referrer.
    /// </summary>
    public sealed partial class InstallGameRequest : IHasGameInstallReferrerRequest
    {
        /// <summary>
        /// How the game is being acquired, for install metrics: a free game when the request asks
        /// for the free purchase, otherwise not known (null).
        /// </summary>
        public AppInstallDetails.Types.AcquisitionState? DeriveAcquisitionState() =>
            AttemptFreePurchase ? AppInstallDetails.Types.AcquisitionState.FreeGame : null;
    }
}
