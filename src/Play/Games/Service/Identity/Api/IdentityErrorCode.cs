namespace Google.Play.Games.Service.Identity.Api;

/// <summary>
/// Why the external accounts manager failed a request; recorded as the descriptor of the failure
/// events.
/// </summary>
public enum IdentityErrorCode
{
    EM_ERROR_UNKNOWN = 0,
    EM_ERROR_INVALID_ARGUMENT = 1,
    EM_ERROR_NOT_FOUND = 2,
    EM_ERROR_UNAVAILABLE = 3,
}
