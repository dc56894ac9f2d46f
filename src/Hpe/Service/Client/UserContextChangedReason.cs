using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Scope Invalidation Reason for a change of the user context.
    /// </summary>
    public class UserContextChangedReason : SingletonReason<UserContextChangedReason>
    {
    }
}
