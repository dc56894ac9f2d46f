using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// A stand-in for the WPF module's app session manager manager (it runs sessions on the main thread's dispatcher):
/// hosted like the real one, multi-window off, and no session manager to give.
/// </summary>
public sealed class AppSessionManagerManagerStandIn : ScopeHosted, IAppSessionManagerManager
{
    public event EventHandler<AppSessionStoppedArgs>? AppSessionStopped
    {
        add { }
        remove { }
    }

    public Task<bool> IsMultiWindowEnabledAsync(IPhenotypeFlagsController phenotypeFlagsController) =>
        Task.FromResult(false);

    public Task<IAppSessionManager> GetSessionManagerAsync(ExperimentFlagSnapshot snapshot,
        MutableProtoObservable<AppSessionModuleState> appSessionModuleState,
        ConfirmAppExitHandler confirmAppExitHandler) =>
        throw new PlatformNotSupportedException("The app session managers run on the WPF dispatcher");
}
