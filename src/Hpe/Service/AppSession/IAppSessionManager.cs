/*
 * Provides access to app sessions at two levels. A scope-hosted manager-of-managers returns a
 * session manager given an experiment snapshot, the module state observable and an
 * exit-confirmation handler. That manager reports whether it is Single or Multiple, counts its
 * sessions, and gets or creates one session scope per launch request. Both levels raise
 * AppSessionStopped.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using System;
using System.Threading.Tasks;
using Google.Hpe.Service.Phenotype;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Timing;
using Google.Protobuf;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// The possible outcomes when a session scope is requested: a new scope, reuse of an existing
    /// one, refusal because too many sessions exist, or the user declining to switch.
    /// </summary>
    public enum AppSessionScopeState
    {
        NewSession,
        ExistingSession,
        FailedTooManySession,
        UserDeclinedToSwitch
    }

    /// <summary>
    /// The kind a manager reports through ManagerType.
    /// </summary>
    public enum ManagerType
    {
        Single,
        Multiple
    }

    public interface IAppSessionManagerManager : IScopeHosted
    {
        event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        /// <summary>
        /// Takes the phenotype flags controller directly rather than a snapshot.
        /// </summary>
        Task<bool> IsMultiWindowEnabledAsync(IPhenotypeFlagsController phenotypeFlagsController);
        Task<IAppSessionManager> GetSessionManagerAsync(ExperimentFlagSnapshot snapshot, MutableProtoObservable<AppSessionModuleState> appSessionModuleState, ConfirmAppExitHandler confirmAppExitHandler);
    }

    public interface IAppSessionManager : IScope
    {
        ManagerType ManagerType { get; }
        int NumAppSessions { get; }
        event EventHandler<AppSessionStoppedArgs> AppSessionStopped;
        /// <summary>
        /// forceLaunch, the session guid and the feature flags are passed through alongside the
        /// request and user controller.
        /// </summary>
        Task<AppSessionScopeCreateResult> GetOrCreateAppSessionScopeAsync(LaunchGameRequest request, Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController userController, IRecorderLogger recorderLogger, bool forceLaunch, Guid appSessionId, ExperimentFlagSnapshot.Types.Features flags);
        Task ExitSessionForScopeAsync(IAppSessionScope scope, AppSessionState.Types.Stopping.Types.StoppingReason reason);
    }
}
