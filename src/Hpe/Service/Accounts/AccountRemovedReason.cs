using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Invalidates an account scope that was removed (signed out).
/// </summary>
public class AccountRemovedReason : IScopeInvalidationReason
{
    /// <summary>
    /// Whether the account was the only one the service held.
    /// </summary>
    public bool IsLastAccount { get; init; }

    public SignOutReason SignOutReason { get; init; }
}
