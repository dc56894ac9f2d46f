using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Jab;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Registrations of the kiwi emulator module and what the emulator it creates is made with (its factory, the
    /// graphics settings adapter and the time zone names); the module starts with the
    /// <see cref="EmulatorCompatible"/> stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IKiwiEmulatorModule), typeof(KiwiEmulatorModule))]
    [Singleton(typeof(IKiwiEmulator.IFactory), typeof(KiwiEmulator.Factory))]
    [Singleton(typeof(IGraphicsSettingsAdapter), typeof(GraphicsSettingsAdapter))]
    [Singleton(typeof(TimeZoneUtils))]
    [Transient(typeof(IEagerService<EmulatorCompatible>),
        typeof(SelfStartingEagerService<EmulatorCompatible, IKiwiEmulatorModule>))]
    public interface IKiwiEmulatorServiceProvider
    {
    }
}
