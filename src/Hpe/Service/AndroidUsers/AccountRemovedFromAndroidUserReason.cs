/*
 * Empty marker type; all its behavior comes from SingletonReason of itself.
 */
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.AndroidUsers
{
    internal class AccountRemovedFromAndroidUserReason : SingletonReason<AccountRemovedFromAndroidUserReason>
    {
    }
}
