namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Why an account is signed out; recorded as the descriptor of the removal event.
/// </summary>
public enum SignOutReason
{
    Unknown = 0,
    User = 1,
    UserInitiated = 2,
    Startup = 3,
    AccountRejectedByClient = 4,
    Silent = 5,
}
