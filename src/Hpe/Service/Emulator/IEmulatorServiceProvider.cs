using Google.Play.Games.Service.Emulator.API;
using Jab;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Registrations of the emulator module: its controller and the factories of the state logger, the lifecycle
    /// stage handler, the process controller and the ready controller that the controller creates once the kiwi
    /// emulator module resolves.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IEmulatorModule), typeof(EmulatorModule))]
    [Singleton(typeof(EmulatorController.Factory))]
    [Singleton(typeof(EmulatorStateLogger.Factory))]
    [Singleton(typeof(EmulatorLifecycleStageHandler.Factory))]
    [Singleton(typeof(EmulatorProcessController.Factory))]
    [Singleton(typeof(EmulatorReadyController.Factory))]
    public interface IEmulatorServiceProvider
    {
    }
}
