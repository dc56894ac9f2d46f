namespace Google.Hpe.Service.Accounts.Auth.Api;

/// <summary>
/// What the clean-up of accounts that never finished onboarding did; recorded as the descriptor.
/// </summary>
public enum NonOnboardedAccountCleanupActivity
{
    Unknown = 0,
    Removal = 1,
}
