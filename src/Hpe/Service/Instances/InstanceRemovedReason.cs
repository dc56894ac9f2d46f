using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Reason for an instance going inactive due to the VM being removed.
    /// </summary>
    public class InstanceRemovedReason : SingletonReason<InstanceRemovedReason>
    {
    }
}
