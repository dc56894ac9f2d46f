using System;
using Google.Play.Games.Service.GatewayClient.Api;

namespace Google.Hpe.Service.Gateway
{
    /// <summary>
    /// Adds on GatewayClientModuleTestInterface for testability.
    /// </summary>
    // For testing.
    internal interface IGatewayClientModuleTestInterface : IGatewayClientModule
    {
        /// <summary>
        /// Time limit for fetching credentials, exposed so tests can check it.
        /// </summary>
        public TimeSpan GetCredentialsTimeout { get; }

        public TimeSpan GetPcIdTimeout { get; }

        /// <summary>
        /// Token used by the most recent request, for assertions in tests.
        /// </summary>
        public string LastUsedAccessToken { get; }
    }
}
