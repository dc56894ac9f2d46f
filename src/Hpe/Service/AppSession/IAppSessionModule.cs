/*
 * Publishes app session module state and the session controller, finds a surface controller by
 * package name and Android user token, and lends scoped sessions by AppSessionKey. It also raises
 * events for stopped sessions and for emulator crashes during gameplay.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.AppSession
{
    public interface IAppSessionModule : IModule<Visible>, IAppLaunchNotifier
    {
        IStateObservable<AppSessionModuleState> ObservableAppSessionModuleState { get; }
        IAppSessionController Controller { get; }
        EmulatorSurface.IEmulatorSurfaceController GetSurfaceController(string packageName, Google.Play.Games.Service.AndroidUsers.API.AndroidUserToken userToken);

        event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        event EventHandler<EmulatorCrashDuringGameplayArgs> EmulatorCrashDuringGameplayDetected;

        Scoped<IAppSessionScope> GetAppSessionScope(AppSessionKey key);
    }

    /// <summary>
    /// Test extension of the module. Its internal members are reachable only inside the assembly or
    /// its friend assemblies.
    /// </summary>
    public interface IAppSessionModuleTestInterface : IAppSessionModule
    {
        internal IMutableProtoObservableTestInterface<AppSessionModuleState> TestAppSessionModuleState { get; }
        IAppSessionScopeTestInterface AppSessionScopeTest { get; }
        internal Scope ChangeResolutionScope { get; }

        internal IAppSessionScopeTestInterface AppSessionScopeForKey(AppSessionKey key);
    }
}
