namespace Google.Play.Games.Service.PcGameLibrary.Api.Session
{
    /// <summary>
    /// What a session token is requested for.
    /// </summary>
    public enum SessionTokenSource
    {
        /// <summary>Starting the game itself.</summary>
        ForLaunch,

        /// <summary>Starting the game's installer.</summary>
        ForInstaller,
    }
}
