using System;
using System.Collections.Generic;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;

namespace Google.Play.Games.Gateway
{
    /// <summary>
    /// Opens gRPC channels to a gateway endpoint whose calls all carry the same headers: API key,
    /// locale, the binary extension headers, and an account token when one is given.
    /// </summary>
    public class GrpcChannelCreator
    {
        internal const string ApiKeyHeader = "x-goog-api-key";
        internal const string LocaleHeader = "accept-language";
        internal const string AuthorizationHeader = "authorization";

        /// <summary>
        /// Opens a channel to <paramref name="endpoint"/> ("host:port", or a URL; TLS unless the URL
        /// says http) and returns its invoker, which adds the headers to every call.
        /// </summary>
        /// <param name="extensions">Headers whose names end in "-bin", sent as binary values.</param>
        public CallInvoker CreateInterceptedChannel(
            string endpoint,
            string locale,
            string? accountToken,
            IReadOnlyDictionary<string, byte[]> extensions,
            string apiKey)
        {
            var address = ToAddress(endpoint);
            // The account's token travels also without TLS, as to the remote servers' stand-in on this machine.
            var channel = GrpcChannel.ForAddress(address,
                new GrpcChannelOptions { UnsafeUseInsecureChannelCallCredentials = address.Scheme == Uri.UriSchemeHttp });
            return channel.Intercept(metadata => AddHeaders(metadata, locale, accountToken, extensions, apiKey));
        }

        internal static Uri ToAddress(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint))
                throw new ArgumentException("The gateway endpoint is not set.", nameof(endpoint));

            return endpoint.Contains("://", StringComparison.Ordinal)
                ? new Uri(endpoint)
                : new Uri("https://" + endpoint);
        }

        internal static Metadata AddHeaders(
            Metadata metadata,
            string locale,
            string? accountToken,
            IReadOnlyDictionary<string, byte[]> extensions,
            string apiKey)
        {
            if (!string.IsNullOrEmpty(apiKey))
                metadata.Add(ApiKeyHeader, apiKey);
            if (!string.IsNullOrEmpty(locale))
                metadata.Add(LocaleHeader, locale);
            if (!string.IsNullOrEmpty(accountToken))
                metadata.Add(AuthorizationHeader, "Bearer " + accountToken);
            foreach (var (key, value) in extensions)
                metadata.Add(key, value);
            return metadata;
        }
    }
}
