using System;

namespace Google.Play.Games.Service.GatewayClient.Api
{
    /// <summary>
    /// Thrown by the gateway calls that need the PC id when none arrived within the PC id wait.
    /// </summary>
    public class PcIdUnavailableException : Exception
    {
        public PcIdUnavailableException()
            : base("The PC id was not available in time.")
        {
        }
    }
}
