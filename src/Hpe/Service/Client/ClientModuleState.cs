namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// State of the client module: whether a client process runs, and what it last reported.
    /// </summary>
    public sealed partial class ClientModuleState
    {
        /// <summary>
        /// Whether a client process is running, that is the state was last set to Running.
        /// </summary>
        public bool IsRunning() => StateCase == StateOneofCase.Running;
    }
}
