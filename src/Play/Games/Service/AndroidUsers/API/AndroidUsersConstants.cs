namespace Google.Play.Games.Service.AndroidUsers.API;

/// <summary>
/// Values shared by the Android users module and its callers.
/// </summary>
public static class AndroidUsersConstants
{
    private const string SystemUserUniqueId = "system";

    /// <summary>
    /// The token of Android's system user (user id 0). A new instance each time, as tokens are
    /// mutable messages.
    /// </summary>
    public static AndroidUserToken SystemUserToken => new(SystemUserUniqueId);
}
