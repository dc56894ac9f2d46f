using Google.Hpe.Service.AppLibrary;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// A request to install a game; it carries the game's install referrer.
    /// </summary>
    public sealed partial class InstallGameRequest : IHasGameInstallReferrerRequest
    {
    }
}
