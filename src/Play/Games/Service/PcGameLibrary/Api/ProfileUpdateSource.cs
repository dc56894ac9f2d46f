namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// What brought a new player profile to an instance; logged as a number with the update.
    /// </summary>
    public enum ProfileUpdateSource
    {
        Unspecified = 0,

        /// <summary>
        /// The first profile of an instance, whatever brought it.
        /// </summary>
        CreateAccount = 1,

        /// <summary>
        /// Fetched from the server.
        /// </summary>
        GetProfile = 2,

        /// <summary>
        /// Sent by the games app in the emulator.
        /// </summary>
        FromEmulator = 3,
    }
}
