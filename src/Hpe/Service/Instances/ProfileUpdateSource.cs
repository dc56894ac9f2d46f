namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Where an instance's player profile update came from. The value is logged with the profile
    /// event.
    /// </summary>
    public enum ProfileUpdateSource
    {
        /// <summary>The source is not known.</summary>
        Unknown = 0,

        /// <summary>The first profile of an instance, read when its account was created.</summary>
        CreateAccount = 1,

        /// <summary>Read from the server with a get-profile call.</summary>
        GetProfile = 2,

        /// <summary>Sent by the emulator.</summary>
        FromEmulator = 3,
    }
}
