using Google.Hpe.Cloud;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AndroidContainerConfig;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.AppSettings;
using Google.Hpe.Service.Cloud;
using Google.Hpe.Service.GamesGrpc.Wallet;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Proto;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Background;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Reporting;
using Google.Hpe.Utils.Timing;
using Google.Protobuf.Collections;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.ContractClient;
using Microsoft.Extensions.Logging;
using Phenotype;
using System;
using System.Threading.Tasks;
using static Google.Hpe.Service.AppSession.Metrics.AppSessionCrashEventFactory;
using static Google.Hpe.Service.AppSession.Metrics.AppSessionEventFactory;
using static Google.Hpe.Shared.Utils.ConvertUtils;
using static Google.Hpe.Utils.Background.ITaskImpl;
using static Google.Hpe.Service.Proto.ExternalConfigurationConstants;
using static PepperPostHocAchievements.Proto.PepperPostHocAchievementsPreferences.Types.Achievement;
using static System.FormattableString;
using Google.Hpe.Cloud.Service.Flags;
using Google.Hpe.Cloud.Service.Flags.Proto;
using Google.Hpe.Service.AdsId;
using Google.Hpe.Service.AdsId.Proto;
using Google.Hpe.Service.AppSession.ContentProtection;
using Google.Hpe.Service.AppSession.GameCertification;
using Google.Hpe.Service.AppSession.StatusOverlay;
using Google.Hpe.Service.AppSession.Utils;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.Billing;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Cloud.Exceptions;
using Google.Hpe.Service.Cloud.Metrics;
using Google.Hpe.Service.Cloud.PlayGames;
using Google.Hpe.Service.Cloud.QueryingDevice;
using Google.Hpe.Service.Configuration;
using Google.Hpe.Service.Encryption;
using Google.Hpe.Service.Features;
using Google.Hpe.Service.FriendSharing;
using Google.Hpe.Service.GamePlugin;
using Google.Hpe.Service.GamePlugin.Proto;
using Google.Hpe.Service.GamesGrpc;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.Grpc;
using Google.Hpe.Service.Grpc.HypervisorGrpcService;
using Google.Hpe.Service.GrpcServices;
using Google.Hpe.Service.GrpcServices.InputMap;
using Google.Hpe.Service.GrpcServices.Sidebar;
using Google.Hpe.Service.GuestApps;
using Google.Hpe.Service.Holidays;
using Google.Hpe.Service.Hypervisor;
using Google.Hpe.Service.InputMapping;
using Google.Hpe.Service.InstallSessionManagement;
using Google.Hpe.Service.Installation;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.PcsService;
using Google.Hpe.Service.NotificationHandler;
using Google.Hpe.Service.Notifications;
using Google.Hpe.Service.NotificationToast;
using Google.Hpe.Service.Ninjas.ShareGames;
using Google.Hpe.Service.OverlayActions;
using Google.Hpe.Service.Panels.Minigame;
using Google.Hpe.Service.PcGameLibrary.LibraryModule.FirstWaveLibrary;
using Google.Hpe.Service.Pepper;
using Google.Hpe.Service.Pepper.ArtWeb;
using Google.Hpe.Service.Pepper.PostGameUi;
using Google.Hpe.Service.Pepper.Proto;
using Google.Hpe.Service.PreGameUi;
using Google.Hpe.Service.Proto;
using Google.Hpe.Service.Records.ScreenRecorder;
using Google.Hpe.Service.Runtime.Storage;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.ScreenshotFeedback;
using Google.Hpe.Service.Session.Proto;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.Windows;
using Google.Hpe.Utils.Background;
using Google.Hpe.Utils.Background.Foreground;
using Google.Hpe.Utils.Geometry;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Proto;
using Google.Hpe.Utils.Reporting.ReportSchemas.GamesReporting.Proto.EventsAndPivots;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service;
using Google.Play.Games.Service.AndroidUsers.ContractClient;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GamesContract;
using Google.Play.Games.Service.GamesContract.Proto;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Reporting;
using System.Runtime.CompilerServices;
using System.Threading;
using static Google.Hpe.Service.AppSession.Metrics.AppSessionEventFactory;
using static Google.Hpe.Service.Launch.LaunchUtils;
using Google.Hpe.Service.DirectIndexDownload.Proto;
using Google.Hpe.Service.MultiPartPurchase.Proto;
using Google.Hpe.Utils.Logging.ErrorUtils;
using Google.Hpe.Service.AppSession.ExternalPackageManagement;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Scope for one app session. It also serves as that session's controller.
    /// </summary>
    public interface IAppSessionScope : IAppSessionController, IAppLaunchNotifier
    {
        /// <summary>
        /// Exposes the same object as a scoping Scope, so other scoped objects can be tied to the
        /// session's lifetime.
        /// </summary>
        Scope AsScope();

        Scoped<IAppSessionScope> AsScoped();

        EmulatorSurface.IEmulatorSurfaceController SurfaceController { get; }

        /// <summary>
        /// Controller for this session, wrapped so its lifetime is managed by the scope.
        /// </summary>
        Scoped<IAppSessionController> ScopedController { get; }

        IStateObservable<AppSessionState> ObservableAppSessionState { get; }

        Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController AndroidUserController { get; }

        string PackageName { get; }

        LaunchGameRequest Request { get; }

        IAppSessionScopeTestInterface AsAppSessionScopeTestInterface();

        event EventHandler<EmulatorCrashDuringGameplayArgs> EmulatorCrashDuringGameplayDetected;
        event EventHandler<SetAndroidResolutionArgs> AndroidResolutionChangeRequested;

        /// <summary>
        /// Returns the input map only when it has changed, per the method name.
        /// </summary>
        InputMap GetInputMapIfChanged();

        public interface IFactory
        {
            /// <summary>
            /// guid becomes the session's id, and flags are fixed when the scope is created.
            /// </summary>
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
    /// Exposes the session's background tasks and tokens so tests can await or cancel them.
    /// </summary>
    public interface IAppSessionScopeTestInterface : IAppSessionScope, IAppSessionController, IAppLaunchNotifier
    {
        Task TryShowEmulatorTask { get; }
        Task SetMouseInputModeTask { get; }
        BackgroundTaskCollection AppExitTasks { get; }
        /// <summary>
        /// Settable so tests can shorten how long the game monitor waits.
        /// </summary>
        TimeSpan GameMonitorTimeout { get; set; }
        Task HandleUnexplainedExitTask { get; }
        CancellationTokenSource GameMonitorCancellationTokenSource { get; }
        CancellationTokenSource AppStoppedTokenSource { get; }
        Guid AppSessionId { get; }
    }
}
