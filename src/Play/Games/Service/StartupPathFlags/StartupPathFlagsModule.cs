namespace Google.Play.Games.Service.StartupPathFlags
{
    /// <summary>
    /// New values of start-path flags come only from the product's flag server, which is not part of this
    /// program; the local flags (defaults and overrides) are read again by every start and every refresh, so none
    /// ever wait for a restart.
    /// </summary>
    public sealed class StartupPathFlagsModule : IStartupPathFlagsModule
    {
        /// <summary>False: no flag server gives new values here.</summary>
        public bool HasTentativeFlags => false;
    }
}
