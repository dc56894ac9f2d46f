using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Invalidates an authenticated account scope because the user signed in with another account,
/// whose scope takes over.
/// </summary>
public class SignedInWithDifferentAccountReason : IScopeInvalidationReason
{
    public Scoped<IAccountController>? NextAccountScope { get; init; }
}
