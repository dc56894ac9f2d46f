using Google.Hpe.Scoping;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// Reason marker that carries no data, used when an Android user is removed, so its state is handed back
    /// and deleted rather than kept for a later activation.
    /// </summary>
    public class AndroidUserRemovedReason : SingletonReason<AndroidUserRemovedReason>
    {
    }
}
