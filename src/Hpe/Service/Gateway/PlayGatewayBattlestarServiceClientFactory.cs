/*
 * Builds gRPC clients for the gateway service, each one carrying a serialized client context and
 * optional server tokens as binary request extensions. Create takes the endpoint from the current
 * flags, the locale from system settings and the optional features from the emulator feature
 * policy, then passes everything to GrpcChannelCreator and wraps the resulting channel. The
 * endpoint from the latest Create call is kept for GetLastUsedEndpoint.
 */
using System;
using System.Collections.Generic;

using Google.Hpe.Scoping;
using Google.Hpe.Service.Internal;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Gateway;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;

// Gateway SDK
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Hpe.Service.Gateway
{
    public class PlayGatewayBattlestarServiceClientFactory : ScopeHosted,
        IPlayGatewayBattlestarServiceClientFactory
    {
        /// <summary>
        /// Header names for the two extensions. The -bin suffix marks binary metadata in gRPC,
        /// which matches the serialized protobuf bytes sent under them.
        /// </summary>
        private const string ClientContextExtensionKey = "x-goog-ext-389891630-bin";
        private const string ServerTokensExtensionKey = "x-goog-ext-202964622-bin";

        // The key used by Battlestar service to authenticate incoming RPC calls.
        private const string ApiKey = "YOUR_API_KEY";

        private readonly ISystemSettingsModule _systemSettingsModule;
        private readonly GrpcChannelCreator _grpcChannelCreator;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        private readonly IInternalUtil _internalUtil;
        private readonly IEmulatorFeaturePolicy _emulatorFeaturePolicy;

        /// <summary>
        /// Null until Create first runs; each later call overwrites it.
        /// </summary>
        private string _lastUsedEndpoint;

        public PlayGatewayBattlestarServiceClientFactory(
            ISystemSettingsModule systemSettingsModule,
            GrpcChannelCreator grpcChannelCreator,
            IBattlestarEnvironment battlestarEnvironment,
            IInternalUtil internalUtil,
            IBssConfigurationProvider bssConfigurationProvider)
        {
            _systemSettingsModule = Require.NotNull(systemSettingsModule);
            _grpcChannelCreator = Require.NotNull(grpcChannelCreator);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _internalUtil = Require.NotNull(internalUtil);
            _emulatorFeaturePolicy = Require.NotNull(bssConfigurationProvider?.EmulatorFeaturePolicy);
        }

        /// <summary>
        /// A new context, extension set and channel are built on every call; nothing is cached
        /// between clients.
        /// </summary>
        public PlayGatewayBattlestarService.PlayGatewayBattlestarServiceClient Create(
            IPhenotypeFlagsController phenotypeFlagsController, IHardwareProvider hardwareProvider,
            string pcId)
        {
            // Version and channel are always sent. PcId is sent only when non-empty, and
            // ArmTranslation only when IsHoudiniEnabled returns true for this hardware provider.
            var battlestarClientContext = new BattlestarClientContext
            {
                Version = _battlestarEnvironment.Version,
                Channel = _battlestarEnvironment.OmahaChannel.ToString()
            };

            if (!string.IsNullOrEmpty(pcId))
            {
                battlestarClientContext.PcId = pcId;
            }

            if (_emulatorFeaturePolicy.IsHoudiniEnabled(hardwareProvider))
            {
                battlestarClientContext.Feature.Add(BattlestarClientContext.Types.BattlestarFeature.ArmTranslation);
            }

            var extensions = new Dictionary<string, byte[]>
            {
                [ClientContextExtensionKey] = battlestarClientContext.ToByteArray()
            };

            // The token is UTF-8 encoded into a ServerTokens message; with no token the extension
            // is left out entirely instead of being sent empty.
            var serverTriggerToken = phenotypeFlagsController.ServerTriggerToken;
            if (!string.IsNullOrEmpty(serverTriggerToken))
            {
                var serverTokens = new ServerTokens();
                serverTokens.ServerTokens_.Add(Google.Protobuf.ByteString.CopyFromUtf8(serverTriggerToken));
                extensions.Add(ServerTokensExtensionKey, serverTokens.ToByteArray());
            }

            // The endpoint is read from the flags on each call, so a flag change takes effect for
            // the next client created.
            var serverEndpoint = phenotypeFlagsController.Flags.GatewayFeature.ServerEndpoint;
            _lastUsedEndpoint = serverEndpoint;

            // The locale is Language and Region joined by a hyphen; for example, en and US give
            // en-US. No account token is attached to this channel.
            var channel = _grpcChannelCreator.CreateInterceptedChannel(
                serverEndpoint,
                _systemSettingsModule.Language + "-" + _systemSettingsModule.Region,
                accountToken: null,
                extensions,
                ApiKey);

            // Create Battlestar service client with default parameters
            return new PlayGatewayBattlestarService.PlayGatewayBattlestarServiceClient(channel);
        }

        public string GetLastUsedEndpoint()
        {
            return _lastUsedEndpoint;
        }
    }
}
