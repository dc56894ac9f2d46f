namespace Google.Hpe.Service.Internal
{
    /// <summary>
    /// Engineering overrides for local device ids and the server environment. The two id setters
    /// replace the values in use. The environment switch reaches outside servers and restarts the
    /// service, so it affects more than this process.
    /// </summary>
    public interface IInternalUtil
    {
        /// <summary>
        /// Allow overriding the local_user_data_set_id.
        /// </summary>
        string EngLocalUserDataSetId { get; set; }

        /// <summary>
        /// Allow overriding the local_serial_number.
        /// </summary>
        string EngLocalSerialNumber { get; set; }

        /// <summary>
        /// Calculates whether the current module set should be using production or preparod servers.
        /// </summary>
        bool UsePreprodServers { get; }

        /// <summary>
        /// Switches server environment and restarts the service.
        /// This switch is server-to-server, meaning this will affect external environments.
        /// </summary>
        void SwitchServerEnvironmentAndRestart();
    }
}
