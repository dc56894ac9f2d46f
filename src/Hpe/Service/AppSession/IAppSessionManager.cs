using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AndroidContainerConfig;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.AppSettings;
using Google.Hpe.Service.Cloud;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.Grpc;
using Google.Hpe.Service.HealthCheck;
using Google.Hpe.Service.InputMapping;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using GoogleDesktopServices;
using Phenotype;
using System;
using System.Threading.Tasks;
using Google.Hpe.Service.Ninjas.ShareGames;
using Google.Hpe.Service.Phenotype;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.ContractClient;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Emulator.API;
using static Google.Hpe.Service.GrpcServices.Mouse.MouseGrpcService;
using EmulatorAPI;
using Google.Hpe.Service.AppSession.EmulatorSurface.Utils;
using Google.Hpe.Service.AppSession.GamePlug;
using Google.Hpe.Service.AppSettings.Proto;
using Google.Hpe.Service.ClientMetadata;
using Google.Hpe.Service.ClientMetadata.Proto;
using Google.Hpe.Service.FriendSharing;
using Google.Hpe.Service.Grpc.HypervisorGrpcService;
using Google.Hpe.Service.GuestApps;
using Google.Hpe.Service.GuestApps.Proto;
using Google.Hpe.Service.Installation;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.PcsService;
using Google.Hpe.Service.NotificationHandler.Metrics;
using Google.Hpe.Service.OverlayActions;
using Google.Hpe.Service.Pepper.Proto;
using Google.Hpe.Service.PreGameUi;
using Google.Hpe.Service.Proto;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Windows;
using Google.Hpe.Utils;
using Google.Hpe.Utils.ClientMetrics;
using Google.Hpe.Utils.ClientMetrics.Proto.LogSchemas;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Observables;
using Google.Hpe.Utils.Timing;
using Google.Protobuf;
using Google.Play.Games.Service.Emulator.API.HealthStats;
using Google.Play.Games.Service.GamesContract;
using Google.Play.Games.Service.GamesContract.Proto;
using LogSchema.AppSessionStateChange.Proto;
using LogSchema.MetricsSession.Proto;
using Microsoft.Extensions.Logging;
using static Google.Hpe.Service.AppSession.Metrics.AppSessionCrashEventFactory;
using static Google.Hpe.Service.AppSession.Metrics.AppSessionEventFactory;
using static Google.Hpe.Service.Proto.ExternalConfigurationConstants;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Result of looking up or creating a session scope for a launch.
    /// </summary>
    public enum AppSessionScopeState
    {
        NewSession,
        ExistingSession,
        /// <summary>
        /// The launch is refused because the allowed number of sessions is already reached.
        /// </summary>
        FailedTooManySession,
        /// <summary>
        /// The user chose to keep the current session rather than switch to the new one.
        /// </summary>
        UserDeclinedToSwitch
    }

    /// <summary>
    /// Says whether a manager hosts one session or several at once.
    /// </summary>
    public enum ManagerType
    {
        Single,
        Multiple
    }

    /// <summary>
    /// Chooses and returns the session manager that fits the current experiment flags.
    /// </summary>
    public interface IAppSessionManagerManager : IScopeHosted
    {
        event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        /// <summary>
        /// Reads the answer from phenotype flags, so it can differ from one call to the next.
        /// </summary>
        Task<bool> IsMultiWindowEnabledAsync(IPhenotypeFlagsController phenotypeFlagsController);
        /// <summary>
        /// The snapshot decides which manager is returned, so keep the snapshot consistent within a
        /// launch.
        /// </summary>
        Task<IAppSessionManager> GetSessionManagerAsync(ExperimentFlagSnapshot snapshot, MutableProtoObservable<AppSessionModuleState> appSessionModuleState, ConfirmAppExitHandler confirmAppExitHandler);
    }

    /// <summary>
    /// Tracks the running app sessions.
    /// </summary>
    public interface IAppSessionManager : IScope
    {
        ManagerType ManagerType { get; }
        /// <summary>
        /// Number of sessions that are currently open.
        /// </summary>
        int NumAppSessions { get; }
        event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        /// <summary>
        /// The caller supplies appSessionId. The result reports one of the AppSessionScopeState
        /// outcomes.
        /// </summary>
        Task<AppSessionScopeCreateResult> GetOrCreateAppSessionScopeAsync(LaunchGameRequest request, Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController userController, IRecorderLogger recorderLogger, bool forceLaunch, Guid appSessionId, ExperimentFlagSnapshot.Types.Features flags);
        /// <summary>
        /// Exits the session that belongs to the given scope and records reason as the stopping
        /// reason.
        /// </summary>
        Task ExitSessionForScopeAsync(IAppSessionScope scope, AppSessionState.Types.Stopping.Types.StoppingReason reason);
    }
}
