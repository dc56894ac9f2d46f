using System.Reflection;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.UI;
using Google.Hpe.Service.Tests.Support;
using Xunit;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// A session made by a session manager through the session scope factory, as the app session module has it made:
/// the emulator, the Android user and the surface are stand-ins that record the requests sent to them.
/// </summary>
public class AppSessionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task ASessionRunsOnceTheGameIsLaunched_AndOnExitStopsTheGameAndHandsBackItsState()
    {
        var root = TestScope.CreateActive();
        var userReady = Stand.Of<IAndroidUserReadyController>();
        var userState = new MutableProtoObservable<AndroidUsersState.Types.AndroidUser>(new()
        {
            PcsAndroidUserState = new AndroidUserState
                { Apps = new AndroidApps { InstalledApps = { new V1.App { PackageName = "com.game" } } } },
        });
        IAndroidUserController user = null!;
        user = Stand.Of<IAndroidUserController>(
            ("get_Token", _ => (AndroidUserToken)"user-1"),
            ("get_AndroidUserState", _ => userState),
            ("get_AsScopedController", _ => root.WhenActive().JustProvide(user)),
            ("EnsureAndroidUserReady", _ => root.WhenActive().JustProvide(userReady)),
            ("IfAndroidUserReady", _ => root.WhenActive().JustProvide(userReady)));
        var surfaceReady = Stand.Of<IEmulatorSurfaceReadyController>();
        var surfaceState = new MutableProtoObservable<EmulatorSurfaceState>(new EmulatorSurfaceState());
        var surface = Stand.Of<IEmulatorSurfaceController>(
            ("get_ObservableEmulatorSurfaceState", _ => surfaceState),
            ("GetSurfaceReadyController", _ => root.WhenActive().JustProvide(surfaceReady)));
        var emulatorState = new MutableProtoObservable<EmulatorState>(new EmulatorState());
        var emulator = Stand.Of<IEmulatorModule>(("get_ObservableEmulatorState", _ => emulatorState));
        var settingsState = new MutableProtoObservable<UserSettingsState>(UserSettingsState.CreateDefault());
        var userSettings = Stand.Of<IUserSettingsModule>(("get_ObservableSettingsState", _ => settingsState));

        var moduleState = new MutableProtoObservable<AppSessionModuleState>(new AppSessionModuleState());
        IAppSessionManager manager = new MultiAppSessionManager(
            new AppSessionScope.Factory(emulator, userSettings), null!, null!, null!, moduleState, 1,
            () => new SurfacesCreator(root, surface), new ConfirmAppExitHandler(CallRecorder.Of<IDialogService>()),
            null!);
        root.Adopt(manager);
        AppSessionStoppedArgs? stopped = null;
        manager.AppSessionStopped += (_, args) => stopped = args;

        var request = new LaunchGameRequest { PackageName = "com.game", Title = "Game" };
        var (scope, scopeState) = await manager.GetOrCreateAppSessionScopeAsync(
            request, user, null!, false, Guid.NewGuid(), new ExperimentFlagSnapshot.Types.Features());
        Assert.Equal(AppSessionScopeState.NewSession, scopeState);
        Assert.True(moduleState.GetCurrentState().AppSessions().Single().IsActive());

        Assert.True(await scope.LaunchAsync(request, user).WaitAsync(Timeout));
        var running = moduleState.GetCurrentState().AppSessions().Single();
        Assert.True(running.IsRunning());
        Assert.True(moduleState.GetCurrentState().HasActiveSession());
        Assert.Equal(("com.game", "user-1", "Game"), (running.PackageName, running.AndroidUserToken, running.Title));
        Assert.Contains("LaunchAsync", Stand.CallsOf(userReady));
        Assert.Contains("ShowAsync", Stand.CallsOf(surfaceReady));

        await scope.ExitAppAsync("com.game", StoppingReason.PlayerStopped).WaitAsync(Timeout);
        Assert.Contains("ExitCurrentAppAsync", Stand.CallsOf(userReady));
        Assert.Contains("Destroy", Stand.CallsOf(surface));
        Assert.Empty(moduleState.GetCurrentState().AppSessions());
        Assert.False(moduleState.GetCurrentState().HasActiveSession());
        Assert.Equal(AppSessionState.Types.Stopped.Types.Result.Ok, stopped?.Result);
        Assert.Equal("com.game", stopped?.LastKnownPcsAppState?.PackageName);
        Assert.True(scope.AsScope().IsInvalidated);
        Assert.Equal(0, manager.NumAppSessions);
    }

    /// <summary>Hands every session the one surface, in a scope that lives within the test's root.</summary>
    internal sealed class SurfacesCreator : ScopeHosted, IEmulatorSurfacesCreator
    {
        private readonly IEmulatorSurfaceController _surface;

        public SurfacesCreator(IScope root, IEmulatorSurfaceController surface)
            : base(root)
        {
            _surface = surface;
        }

        public Scoped<IEmulatorSurfaceController> CreateEmulatorSurfaceScope(LaunchGamePcsRequest launchGameRequest,
            IRecorderLogger recorder, long monitorHandle, Guid appSessionId,
            ExperimentFlagSnapshot.Types.Features flags) => WhenActive().JustProvide(_surface);
    }

    /// <summary>
    /// A stand-in that records the names of the members called on it and answers with the given members; other
    /// requests succeed (true), and anything else is empty.
    /// </summary>
    public class Stand : DispatchProxy
    {
        private readonly List<string> _calls = new();
        private Dictionary<string, Func<object?[], object?>> _members = new();

        public static T Of<T>(params (string Name, Func<object?[], object?> Answer)[] members) where T : class
        {
            var proxy = DispatchProxy.Create<T, Stand>();
            ((Stand)(object)proxy)._members = members.ToDictionary(m => m.Name, m => m.Answer);
            return proxy;
        }

        public static List<string> CallsOf(object proxy)
        {
            var stand = (Stand)proxy;
            lock (stand._calls)
            {
                return stand._calls.ToList();
            }
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            lock (_calls)
            {
                _calls.Add(targetMethod!.Name);
            }
            if (_members.TryGetValue(targetMethod.Name, out var answer))
            {
                return answer(args ?? Array.Empty<object?>());
            }
            var returnType = targetMethod.ReturnType;
            return returnType == typeof(void) ? null
                : returnType == typeof(Task<bool>) ? Task.FromResult(true)
                : returnType == typeof(Task) ? Task.CompletedTask
                : returnType.IsValueType ? Activator.CreateInstance(returnType) : null;
        }
    }
}
