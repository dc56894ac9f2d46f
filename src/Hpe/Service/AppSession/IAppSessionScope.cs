/*
 * Represents one app session as a scope that is also an app session controller and launch
 * notifier. It exposes its surface controller, state observable, Android user controller, package
 * name and launch request, plus Scope and Scoped views of itself. A nested factory builds a
 * session from the surfaces creator, launch request, user controller, recorder, a mutable session
 * state observable, a guid and feature flags. The test interface exposes in-flight tasks,
 * cancellation sources, the session id and the game monitor timeout.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Timing;
using Google.Protobuf.Collections;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using System;
using System.Threading.Tasks;
using static System.FormattableString;
using Google.Hpe.Service.AppSession.Utils;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using System.Runtime.CompilerServices;
using System.Threading;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.AppSession
{
    using InputMap = Google.Hpe.Shared.V1.InputMap;
    public interface IAppSessionScope : IAppSessionController, IAppLaunchNotifier
    {
        Scope AsScope();

        Scoped<IAppSessionScope> AsScoped();

        EmulatorSurface.IEmulatorSurfaceController SurfaceController { get; }

        Scoped<IAppSessionController> ScopedController { get; }

        IStateObservable<AppSessionState> ObservableAppSessionState { get; }

        Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController AndroidUserController { get; }

        string PackageName { get; }

        LaunchGameRequest Request { get; }

        IAppSessionScopeTestInterface AsAppSessionScopeTestInterface();

        event EventHandler<EmulatorCrashDuringGameplayArgs> EmulatorCrashDuringGameplayDetected;
        event EventHandler<SetAndroidResolutionArgs> AndroidResolutionChangeRequested;

        InputMap GetInputMapIfChanged();

        public interface IFactory
        {
            IAppSessionScope Create(
                IEmulatorSurfacesCreator emulatorSurfacesModuleRef,
                LaunchGameRequest launchRequest,
                Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController userController,
                IRecorderLogger recorderLogger,
                MutableProtoObservable<AppSessionState> appSessionState,
                Guid guid,
                ExperimentFlagSnapshot.Types.Features flags);
        }
    }

    /// <summary>
    /// Re-listing IAppSessionController and IAppLaunchNotifier adds no members, because
    /// IAppSessionScope already inherits both.
    /// </summary>
    public interface IAppSessionScopeTestInterface : IAppSessionScope, IAppSessionController, IAppLaunchNotifier
    {
        Task TryShowEmulatorTask { get; }
        Task SetMouseInputModeTask { get; }
        BackgroundTaskCollection AppExitTasks { get; }
        /// <summary>
        /// This is the only settable test member, so tests can change the game monitor timeout.
        /// </summary>
        TimeSpan GameMonitorTimeout { get; set; }
        Task HandleUnexplainedExitTask { get; }
        CancellationTokenSource GameMonitorCancellationTokenSource { get; }
        CancellationTokenSource AppStoppedTokenSource { get; }
        Guid AppSessionId { get; }
    }
}
