using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.Dev
{
    /// <summary>
    /// Registrations of the developer emulator's sign-in module and the tips it hosts; it starts with the
    /// <see cref="Visible"/> stage, and its work runs only while the <see cref="DevEmulator"/> stage is active too (a
    /// developer environment); and the developer overlay module, which starts with the <see cref="EmulatorCompatible"/> stage
    /// and works likewise only in a developer environment.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IDevSignInModule), typeof(DevSignInModule))]
    [Singleton(typeof(IDevEmulatorTipNotificationsController), typeof(DevEmulatorTipNotificationsController))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IDevSignInModule>))]
    [Singleton(typeof(DevOverlayModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>), typeof(SelfStartingEagerService<EmulatorCompatible, DevOverlayModule>))]
    public interface IDevServiceProvider
    {
    }
}
