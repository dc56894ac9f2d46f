namespace Google.Play.Games.Service.StartupPathFlags
{
    /// <summary>
    /// The flags the service reads on its start path, which new values reach only through a restart of the
    /// service.
    /// </summary>
    public interface IStartupPathFlagsModule
    {
        /// <summary>Whether new values of start-path flags wait for a restart of the service.</summary>
        bool HasTentativeFlags { get; }
    }
}
