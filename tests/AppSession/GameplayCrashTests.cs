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
using Google.Play.Games.Service.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;
using KiwiStoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// The job "gameplay crash": a session made by the container's session scope factory, its game running, sees the
/// emulator stop under it; the emulator's state stands in for the VM.
/// </summary>
public class GameplayCrashTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AnUnhealthyEmulatorStopUnderARunningGameIsReportedAsACrash_AHealthyStopIsNot()
    {
        foreach (var (reason, crashed) in new[] { (KiwiStoppingReason.NormalExit, false), (KiwiStoppingReason.HealthFailure, true) })
        {
            var emulatorState = new MutableProtoObservable<EmulatorState>(new EmulatorState());
            await using var provider = BssServiceProviderTests.Create(services =>
            {
                services.RemoveAll<IEmulatorModule>();
                services.AddSingleton(Stand.Of<IEmulatorModule>(("get_ObservableEmulatorState", _ => emulatorState)));
            });
            var root = TestScope.CreateActive();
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
            IAppSessionManager manager = new MultiAppSessionManager(provider.GetService<IAppSessionScope.IFactory>(),
                null!, null!, null!, new MutableProtoObservable<AppSessionModuleState>(new AppSessionModuleState()), 1,
                () => new SurfacesCreator(root, surface), new ConfirmAppExitHandler(CallRecorder.Of<IDialogService>()),
                null!);
            root.Adopt(manager);

            var request = new LaunchGameRequest { PackageName = "com.game", Title = "Game" };
            var (scope, _) = await manager.GetOrCreateAppSessionScopeAsync(
                request, user, null!, false, Guid.NewGuid(), new ExperimentFlagSnapshot.Types.Features());
            var crashes = new List<EmulatorCrashDuringGameplayArgs>();
            scope.EmulatorCrashDuringGameplayDetected += (_, args) => crashes.Add(args);
            Assert.True(await scope.LaunchAsync(request, user).WaitAsync(Timeout));

            emulatorState.Mutate(state =>
            {
                state.Stopping = new() { StoppingReason = reason, ExitCode = 3 };
                return true;
            });
            await Task.Delay(200);
            Assert.Equal(crashed ? new[] { ("com.game", 3) } : Array.Empty<(string, int)>(),
                crashes.Select(c => (c.PackageName, c.ExitCode)).ToArray());
            root.Invalidate();
        }
    }
}
