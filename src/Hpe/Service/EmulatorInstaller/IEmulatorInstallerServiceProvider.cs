/*
 * Sets up dependency-injection registrations for the emulator installer. It imports the Omaha
 * update provider and a nested factory module, binds the install handler and installer module as
 * singletons, and adds a shared state observable, a stage precondition and an eager service.
 */
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.EmulatorInstaller.StateMachineImpl;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.OmahaUpdate;
using Jab;

namespace Google.Hpe.Service.EmulatorInstaller;

[ServiceProviderModule]
[Import(typeof(IOmahaUpdateServiceProvider))]
[Import(typeof(IEmulatorInstallerServiceProvider.EmulatorInstallerStateFactoryModule))]
[Singleton(typeof(IOmahaInstallHandler), typeof(OmahaInstallHandler))]
[Singleton(typeof(IEmulatorInstallerModule), typeof(EmulatorInstallerModule))]
public interface IEmulatorInstallerServiceProvider
{
    [ServiceProviderModule]
    [Singleton(typeof(MutableProtoObservable<EmulatorInstallerState>), Factory = nameof(CreateStateObservable))]
    [Transient(typeof(IStagePrecondition<EmulatorCompatible>), Factory = nameof(IEmulatorInstallerModuleAsStagePrecondition))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IEmulatorInstallerModule>))]
    public static class EmulatorInstallerStateFactoryModule
    {
        /// <summary>
        /// Starts from an empty message whose stage case is None, so the only legal first
        /// transition is to Idle.
        /// </summary>
        public static MutableProtoObservable<EmulatorInstallerState> CreateStateObservable() =>
            new(new EmulatorInstallerState(), isPublishing: false);

        /// <summary>
        /// The installer module is registered as a singleton, so this transient precondition
        /// binding resolves to that same shared instance.
        /// </summary>
        public static IStagePrecondition<EmulatorCompatible> IEmulatorInstallerModuleAsStagePrecondition(IEmulatorInstallerModule module) => module;
    }
}
