namespace Google.Play.Games.Service.PcGameLibrary.Api.Session
{
    /// <summary>
    /// The outcome of a session token request: the token, or an empty token and the launch result
    /// that explains its absence.
    /// </summary>
    public record SessionTokenResponse(string SessionToken, LaunchGameResult LaunchGameResult);
}
