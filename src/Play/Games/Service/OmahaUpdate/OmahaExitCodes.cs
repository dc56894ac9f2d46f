namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// Exit codes of Omaha commands.
/// </summary>
public static class OmahaExitCodes
{
    /// <summary>The command did what it was asked.</summary>
    public const int Success = 0;

    /// <summary>The update server's answer could not be read or was an error.</summary>
    public const int ServerResponseError = 1;

    /// <summary>The update server could not be reached.</summary>
    public const int NetworkError = 2;
}
