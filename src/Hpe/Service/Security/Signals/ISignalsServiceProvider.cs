using Jab;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Registrations of the security signals modules (the native signals runtime and its callbacks, the native signals
    /// server, and the IPC module that collects signals for the emulator and the client), each with the scope it
    /// adopts.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISignalsCallbacksModule), typeof(SignalsCallbacksModule))]
    [Singleton(typeof(SignalsRuntimeModuleScope))]
    [Singleton(typeof(ISignalsRuntimeModule), typeof(SignalsRuntimeModule))]
    [Singleton(typeof(SignalsServerCpp))]
    [Singleton(typeof(ISignalsServerModule), typeof(SignalsServerModule))]
    [Singleton(typeof(SignalsIpcModuleScope))]
    [Singleton(typeof(ISignalsIpcModule), typeof(SignalsIpcModule))]
    public interface ISignalsServiceProvider
    {
    }
}
