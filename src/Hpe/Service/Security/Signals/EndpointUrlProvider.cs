/*
 * Chooses the signals service host from the release channel: a channel in the staging list selects
 * the staging host, and any other channel selects the production host; the API key is the same
 * constant either way.
 */
using Google.Play.Games.Metrics;
using System;
using System.Collections.Generic;

namespace Google.Hpe.Service.Security.Signals
{
    public class EndpointUrlProvider
    {
        private const string ProdEndpointUrl = "playgamesemulatorsignals-pa.googleapis.com";
        private const string StagingEndpointUrl = "staging-playgamesemulatorsignals-pa.sandbox.googleapis.com";
        
        private const string ApiKey = "YOUR_API_KEY";

        public EndpointUrlProvider(List<ReleaseChannel> stagingChannels, ReleaseChannel releaseChannel)
        {
            // Decided once at construction, so a later change to the list does not move the
            // endpoint.
            IsStagingEndpoint = stagingChannels.Contains(releaseChannel);
        }

        public bool IsStagingEndpoint { get; }
        
        public string EndpointUrl
        {
            get { return IsStagingEndpoint ? StagingEndpointUrl : ProdEndpointUrl; }
        }

        public string GetApiKey()
        {
            return ApiKey;
        }
    }   
}
