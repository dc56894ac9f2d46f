using System;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.SecureEnv
{
    /// <summary>
    /// Defines the SecureEnv communication unit.
    /// </summary>
    public interface ISecureEnvCommUnit : IScopeHosted
    {
        /// <summary>
        /// Gets the SecureEnv communication state.
        /// </summary>
        IStateObservable<SecureEnvCommState> ObservableSecureEnvCommState { get; }

        /// <summary>
        /// Gets the SecureEnv controller.
        /// </summary>
        Scoped<ISecureEnvCommController> Controller { get; }

        /// <summary>
        /// Gets the pipe handle.
        /// </summary>
        IntPtr PipeHandle { get; }
    }
}
