using Google.Hpe.Service.AppLibrary;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// A request to launch a game; it carries the game's install referrer.
    /// </summary>
    public sealed partial class LaunchGameRequest : IHasGameInstallReferrerRequest
    {
    }
}
