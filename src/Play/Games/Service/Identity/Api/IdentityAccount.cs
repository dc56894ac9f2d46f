namespace Google.Play.Games.Service.Identity.Api;

/// <summary>
/// An account held by the external accounts manager.
/// </summary>
public class IdentityAccount
{
    /// <summary>
    /// The manager's id of the account.
    /// </summary>
    public string AccountId { get; init; } = "";

    public string Email { get; init; } = "";
}
