/*
 * Exposes the signals runtime as a module by forwarding challenges and event subscriptions to the
 * injected SignalsRuntimeModuleScope, which owns the queue and worker thread.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Security.Signals
{
    public class SignalsRuntimeModule : Module<EmulatorCompatible, GooglePlayGames>, ISignalsRuntimeModule
    {
        private readonly SignalsRuntimeModuleScope _moduleScope;

        public SignalsRuntimeModule(
            SignalsRuntimeModuleScope moduleScope)
            : base(null)
        {
            _moduleScope = Utils.Require.NotNull(moduleScope);
            Adopt(
                _moduleScope);
        }

        /// <inheritdoc />
        public void BeginGatherSignals(SecurityChallenge challenge)
        {
            _moduleScope.BeginGatherSignals(
                challenge);
        }

        /// <inheritdoc />
        public event EventHandler<SecuritySignalArgs> SecuritySignalReceived
        {
            // Handlers are attached straight to the scope's event, so they run on whatever thread
            // the scope raises it on, not on the subscriber's thread.
            add { _moduleScope.SecuritySignalReceived += value; }
            remove { _moduleScope.SecuritySignalReceived -= value; }
        }
    }
}
