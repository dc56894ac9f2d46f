/*
 * Forwards signal collection and challenge execution to one held scope object, wrapping each call
 * in WhenActive on that scope. The public collection method and the explicit test-interface
 * members share this same scope, and the test event attaches and detaches handlers directly on the
 * scope's completion event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Hpe.Signals.V1;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.Security.Signals
{
    public sealed class SignalsIpcModule :
        Module<EmulatorCompatible, GooglePlayGames>,
        ISignalsIpcModuleTestInterface,
        ISignalsIpcModule
    {
        /// <summary>
        /// Every member below forwards to this single scope instance.
        /// </summary>
        private readonly SignalsIpcModuleScope _moduleScope;

        public SignalsIpcModule(SignalsIpcModuleScope moduleScope)
            : base()
        {
            _moduleScope = Require.NotNull(moduleScope);
            Adopt(moduleScope);
        }

        /// <summary>
        /// The context and token defaults let callers pass only the nonce and request type; all
        /// four values reach the scope unchanged.
        /// </summary>
        public async Task<SignalCollectionResult> CollectSignalsAsync(
            string nonce,
            Google.Hpe.Signals.V1.RequestType requestType,
            SignalsContext context = default,
            CancellationToken cancellationToken = default)
        {
            return await WhenActive(_moduleScope)
                .AsyncReturn(_ => _moduleScope.CollectSignalsAsync(nonce, requestType, context, cancellationToken));
        }

        /// <summary>
        /// As an explicit interface implementation, this is callable only through an
        /// ISignalsIpcModuleTestInterface reference.
        /// </summary>
        async Task<ChallengeResponseWithStatus> ISignalsIpcModuleTestInterface.ExecuteChallengeProgramAsync(
            Google.Hpe.Signals.V1.RequestType requestType,
            Component component,
            SecurityChallenge challenge,
            CancellationToken cancellationToken,
            SignalsContext context)
        {
            return await WhenActive(_moduleScope).AsyncReturn(_ =>
            _moduleScope.ExecuteChallengeProgramAsync(requestType, component, challenge, cancellationToken, context));
        }

        /// <summary>
        /// Handlers are stored on the scope's event rather than here, so unsubscribing needs the
        /// same delegate that was added.
        /// </summary>
        event EventHandler<ReportSignalsResponseArgs> ISignalsIpcModuleTestInterface.
            SignalCollectionCompletedForTest
        {
            add
            {
                _moduleScope.SignalCollectionCompleted += value;
            }
            remove
            {
                _moduleScope.SignalCollectionCompleted -= value;
            }
        }
    }
}
