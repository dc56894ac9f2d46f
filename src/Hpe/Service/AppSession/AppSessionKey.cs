using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AppSession;

/// <summary>
/// A tuple of a session's Android user token and package name.
/// </summary>
public readonly record struct AppSessionKey(string PackageName, AndroidUserToken UserToken)
{
    /// <summary>
    /// Compact log form; equality still compares both fields by value.
    /// </summary>
    public override string ToString() => $"key=({PackageName}, {UserToken})";
}
