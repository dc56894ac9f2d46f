using System;
using EmulatorAPI;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AndroidContainerConfig;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.AppSettings;
using Google.Hpe.Service.ClientMetadata;
using Google.Hpe.Service.ClientMetadata.Proto;
using Google.Hpe.Service.Cloud;
using Google.Hpe.Service.Cloud.Exceptions;
using Google.Hpe.Service.GrpcServices;
using Google.Hpe.Service.GuestApps;
using Google.Hpe.Service.Logging;
using Google.Hpe.Service.NativeExtensions;
using Google.Hpe.Service.PreGameUi;
using Google.Hpe.Service.Proto;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Shared.Utils.State;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Proto;
using Google.Play.Games.Observables;
using Google.Play.Games.Service;
using Google.Play.Games.Service.AndroidUsers.ContractClient;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GamesContract.Proto;
using Google.Hpe.Service.Session;
using Google.Play.Games.Service.Reporting;
using Google.Hpe.Service.GpuCheck;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Launch.ChangeResolution;
using Google.Hpe.Service.Records.ScreenRecorder;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.Session.Proto;
using Google.Hpe.Service.Uninstall.Metrics;
using Google.Hpe.Shared.Utils.Debug;
using Google.Hpe.Utils.Reporting.ReportSchemas.GamesReporting.Proto.EventsAndPivots;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils.Geometry;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Entry point for app sessions. It is available in the Visible stage.
    /// </summary>
    public interface IAppSessionModule : IModule<Visible>, IAppLaunchNotifier
    {
        IStateObservable<AppSessionModuleState> ObservableAppSessionModuleState { get; }
        IAppSessionController Controller { get; }
        /// <summary>
        /// A surface is looked up by package name together with the Android user.
        /// </summary>
        EmulatorSurface.IEmulatorSurfaceController GetSurfaceController(string packageName, Google.Play.Games.Service.AndroidUsers.API.AndroidUserToken userToken);

        event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        event EventHandler<EmulatorCrashDuringGameplayArgs> EmulatorCrashDuringGameplayDetected;

        /// <summary>
        /// The scope is returned wrapped in Scoped, so its lifetime is tied to the returned handle.
        /// </summary>
        Scoped<IAppSessionScope> GetAppSessionScope(AppSessionKey key);
    }

    /// <summary>
    /// Test-only access to the module's internal state.
    /// </summary>
    public interface IAppSessionModuleTestInterface : IAppSessionModule
    {
        internal IMutableProtoObservableTestInterface<AppSessionModuleState> TestAppSessionModuleState { get; }
        IAppSessionScopeTestInterface AppSessionScopeTest { get; }
        internal Scope ChangeResolutionScope { get; }

        /// <summary>
        /// Gives tests the scope for one session key.
        /// </summary>
        internal IAppSessionScopeTestInterface AppSessionScopeForKey(AppSessionKey key);
    }
}
