/*
 * Creates a uniquely named secure pipe pair and keeps its raw server-side handle. It also owns the
 * state observable that the controller writes into. The controller is provided only while the
 * scope is active and is disposed when the scope is invalidated.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.SecureEnv
{
    public class SecureEnvCommUnit : ScopeHosted, ISecureEnvCommUnit
    {
        private readonly MutableProtoObservable<SecureEnvCommState> _secureEnvCommState;

        public SecureEnvCommUnit(INamedPipeService namedPipeServiceRef) : base()
        {
            Require.NotNull(namedPipeServiceRef);
            var pipePair =
                namedPipeServiceRef.CreateSecureNamedPipePair($"service-secure-env-ipc-{Guid.NewGuid()}");
            // The raw handle is copied out and the SafeHandle is marked invalid, so disposing or
            // finalizing that SafeHandle does not close the handle exposed through PipeHandle.
            PipeHandle = pipePair.ServerHandle.DangerousGetHandle();
            pipePair.ServerHandle.SetHandleAsInvalid();

            _secureEnvCommState = new MutableProtoObservable<SecureEnvCommState>(new SecureEnvCommState());

            Controller = WhenActive()
                .JustProvide<ISecureEnvCommController>(
                    new SecureEnvCommController(pipePair.MessageTransport, _secureEnvCommState))
                .DisposeOnInvalidated();
        }

        public IStateObservable<SecureEnvCommState> ObservableSecureEnvCommState =>
            _secureEnvCommState.AsStateObservable;

        public IntPtr PipeHandle { get; }

        public Scoped<ISecureEnvCommController> Controller { get; }
    }
}
