using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;
using KiwiStoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// The job "gameplay crash": a game launched through the container's app session module, in a session made by its
/// session scope factory, sees the emulator stop under it; the emulator's state stands in for the VM, and the session
/// manager (which the WPF module's manager manager makes on the main thread) is the one it would make.
/// </summary>
[Collection(ProgramStages.Name)]
public class GameplayCrashTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AnUnhealthyEmulatorStopUnderARunningGameShowsTheCrashDialog()
    {
        var emulatorState = new MutableProtoObservable<EmulatorState>(new EmulatorState());
        var root = TestScope.CreateActive();
        var managers = new SessionManagers();
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.RemoveAll<IEmulatorModule>();
            services.AddSingleton(Stand.Of<IEmulatorModule>(("get_ObservableEmulatorState", _ => emulatorState)));
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(managers);
        });
        var userReady = Stand.Of<IAndroidUserReadyController>();
        var userState = new MutableProtoObservable<AndroidUsersState.Types.AndroidUser>(new());
        IAndroidUserController user = null!;
        user = Stand.Of<IAndroidUserController>(
            ("get_Token", _ => (AndroidUserToken)"user-1"),
            ("get_AndroidUserState", _ => userState),
            ("get_AsScopedController", _ => root.WhenActive().JustProvide(user)),
            ("EnsureAndroidUserReady", _ => root.WhenActive().JustProvide(userReady)),
            ("IfAndroidUserReady", _ => root.WhenActive().JustProvide(userReady)));
        var surfaceState = new MutableProtoObservable<EmulatorSurfaceState>(new EmulatorSurfaceState());
        var surfaceReady = Stand.Of<IEmulatorSurfaceReadyController>();
        var surface = Stand.Of<IEmulatorSurfaceController>(
            ("get_ObservableEmulatorSurfaceState", _ => surfaceState),
            ("GetSurfaceReadyController", _ => root.WhenActive().JustProvide(surfaceReady)));
        managers.Manager = new MultiAppSessionManager(provider.GetService<IAppSessionScope.IFactory>(),
            null!, null!, null!, new MutableProtoObservable<AppSessionModuleState>(new AppSessionModuleState()), 1,
            () => new SurfacesCreator(root, surface), new ConfirmAppExitHandler(CallRecorder.Of<IDialogService>()),
            null!);
        root.Adopt(managers.Manager);
        var appSessions = provider.GetService<IAppSessionModule>();
        // The module that shows the crash, as its stage's eager services start it: it listens once the flags are in.
        var crashModule = provider.GetService<GameplayCrashModule>();
        await ProgramStages.ActivateAllAsync();
        await crashModule.WhenActive(provider.GetService<IPhenotypeModule>().FlagsController)
            .BlockingReturn(_ => true).WaitAsync(Timeout);

        Assert.True(await appSessions.Controller.LaunchAsync(
            new LaunchGameRequest { PackageName = "com.game", Title = "Game" }, user).WaitAsync(Timeout));
        emulatorState.Mutate(state =>
        {
            state.Stopping = new() { StoppingReason = KiwiStoppingReason.HealthFailure, ExitCode = 3 };
            return true;
        });

        var calls = CallRecorder.Of(provider.GetService<IDialogService>()).Calls;
        DialogModel[] Dialogs()
        {
            lock (calls)
            {
                return calls.Where(c => c.Method == nameof(IDialogService.ShowThemedDialogAsync))
                    .Select(c => (DialogModel)c.Args[0]!).ToArray();
            }
        }
        for (var i = 0; i < 100 && Dialogs().Length == 0; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(new[] { (StringResources.GameCrashErrorText, StringResources.TryAgainErrorText) },
            Dialogs().Select(d => (d.Header, d.Body)).ToArray());
        root.Invalidate();
    }

    /// <summary>
    /// The WPF module's app session manager manager, as it answers with multi-window on: the one multi-window
    /// session manager.
    /// </summary>
    internal sealed class SessionManagers : ScopeHosted, IAppSessionManagerManager
    {
        public IAppSessionManager Manager { get; set; } = null!;

        public event EventHandler<AppSessionStoppedArgs>? AppSessionStopped
        {
            add { }
            remove { }
        }

        public Task<bool> IsMultiWindowEnabledAsync(IPhenotypeFlagsController phenotypeFlagsController) =>
            Task.FromResult(true);

        public Task<IAppSessionManager> GetSessionManagerAsync(ExperimentFlagSnapshot snapshot,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState,
            ConfirmAppExitHandler confirmAppExitHandler) => Task.FromResult(Manager);
    }
}
