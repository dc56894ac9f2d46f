/*
 * Reasons attached when an account scope is invalidated; DuplicateAccountReason carries the
 * existing account's scope, and the rest are singleton marker types.
 */
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts
{
    public class DuplicateAccountReason : IScopeInvalidationReason
    {
        public Scoped<IAccountController> DuplicateScopedAccount { get; init; }
    }

    public class AddAccountCancellationReason : SingletonReason<AddAccountCancellationReason> { }

    public class AddAccountTimeoutReason : SingletonReason<AddAccountTimeoutReason> { }

    public class InvalidRefreshTokenReason : SingletonReason<InvalidRefreshTokenReason> { }
}
