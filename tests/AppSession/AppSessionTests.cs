using System.Reflection;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.AndroidUsers;
using Google.Hpe.Service.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// A game or an Android page launched by the container's app session module on the emulator VM stand-in: the WPF parts
/// stand in (the session manager manager, which runs the sessions on the main thread's dispatcher, makes the
/// multi-window manager the program makes; the sessions' windows), and the Android user forwards to the emulator's
/// requests for the guest's first user.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class AppSessionTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    /// <summary>
    /// The microphone privacy page, as the client's settings request builds it: the guest opens its system app with
    /// the request's action and extra, the session runs; on exit the guest stops it and the session is gone.
    /// </summary>
    [Fact]
    public async Task ASettingsPageOpensOnTheGuestWithItsActionAndExtra_AndOnExitTheSessionEnds()
    {
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(provider =>
                new SessionWindows(provider.GetRequiredService<IAppSessionScope.IFactory>()));
        });
        var requests = await AndroidUserGuestRequestsTests.ReadyAsync(provider);
        var user = UserOfTheGuest(requests, provider.GetService<IEmulatorModule>());
        var sessions = provider.GetService<IAppSessionModule>();

        var request = new LaunchGameRequest
        {
            PackageName = "com.android.permissioncontroller",
            Action = "android.intent.action.MANAGE_PERMISSION_APPS",
            PreserveIfAlreadyRunning = true,
            IntentExtra = { new LaunchGameRequest.Types.IntentExtra
                { Name = "android.intent.extra.PERMISSION_NAME", Value = "android.permission-group.MICROPHONE" } },
        };
        Assert.True(await sessions.Controller.LaunchAsync(request, user).WaitAsync(Timeout));

        var guest = await provider.GetService<IEmulatorModule>().ObservableEmulatorState.WaitUntil(s =>
            s.AndroidUserStates[0].Tasks.RunningTasks.Any(t => t.PackageName == request.PackageName && t.IsForeground),
            CancellationToken.None).WaitAsync(Timeout);
        Assert.Contains(guest.AndroidUserStates[0].Apps.InstalledApps, app => app.PackageName == request.PackageName && app.IsSystemApp);
        var console = ((IKiwiEmulator)provider.GetService<IKiwiEmulatorModule>().Controller.GetValue()).EmulatorSerialLogFile;
        Assert.Contains("ActivityTaskManager: START u0 {act=android.intent.action.MANAGE_PERMISSION_APPS " +
            "pkg=com.android.permissioncontroller} extras {android.intent.extra.PERMISSION_NAME=android.permission-group.MICROPHONE}",
            File.ReadAllText(console));
        var running = sessions.ObservableAppSessionModuleState.GetCurrentState().AppSessions().Single();
        Assert.True(running.IsRunning());

        await sessions.Controller.ExitAppAsync(request.PackageName, StoppingReason.PlayerStopped, user).WaitAsync(Timeout);
        await provider.GetService<IEmulatorModule>().ObservableEmulatorState.WaitUntil(s =>
            s.AndroidUserStates[0].Tasks.RunningTasks.Count == 0, CancellationToken.None).WaitAsync(Timeout);
        Assert.Empty(sessions.ObservableAppSessionModuleState.GetCurrentState().AppSessions());
    }

    /// <summary>
    /// A game installed for the guest's first user and launched by the container's app session module, for that user
    /// (returned).
    /// </summary>
    internal static async Task<IAndroidUserController> LaunchTheGameAsync(BssServiceProvider provider)
    {
        var requests = await AndroidUserGuestRequestsTests.ReadyAsync(provider);
        var emulator = provider.GetService<IEmulatorModule>();
        Assert.True(await requests.InstallAsync(new InstallGameRequest
            { PackageName = "com.example.game", UserId = new AndroidUserId { Id = 0 } }, CancellationToken.None));
        await emulator.ObservableEmulatorState.WaitUntil(s => s.AndroidUserStates[0].Apps.InstalledApps
            .Any(app => app.PackageName == "com.example.game"), CancellationToken.None).WaitAsync(Timeout);
        var user = UserOfTheGuest(requests, emulator);
        Assert.True(await provider.GetService<IAppSessionModule>().Controller
            .LaunchAsync(new LaunchGameRequest { PackageName = "com.example.game" }, user).WaitAsync(Timeout));
        return user;
    }

    /// <summary>The guest's first user, its requests forwarded to the emulator's, its state the guest's.</summary>
    internal static IAndroidUserController UserOfTheGuest(IEmulatorAndroidUserRequestsController requests, IEmulatorModule emulator)
    {
        var root = TestScope.CreateActive();
        var userId = new AndroidUserId { Id = 0 };
        var ready = Stand.Of<IAndroidUserReadyController>(
            ("LaunchAsync", args => requests.LaunchAsync(new LaunchGamePcsRequest((LaunchGamePcsRequest)args[0]!) { UserId = userId },
                (CancellationToken)args[1]!)),
            ("ExitCurrentAppAsync", args => requests.ExitCurrentAppAsync(new ExitGameRequest((ExitGameRequest)args[0]!) { UserId = userId })));
        var state = new MutableProtoObservable<AndroidUsersState.Types.AndroidUser>(new()
            { UserId = userId, PcsAndroidUserState = emulator.ObservableEmulatorState.GetCurrentState().AndroidUserStates[0] });
        IAndroidUserController user = null!;
        user = Stand.Of<IAndroidUserController>(
            ("get_Token", _ => (AndroidUserToken)"user-0"),
            ("get_Email", _ => "player@example.com"),
            ("get_AndroidUserState", _ => state),
            ("get_AsScopedController", _ => root.WhenActive().JustProvide(user)),
            ("EnsureAndroidUserReady", _ => root.WhenActive().JustProvide(ready)),
            ("WhenAndroidUserReady", _ => root.WhenActive().JustProvide(ready)),
            ("IfAndroidUserReady", _ => root.WhenActive().JustProvide(ready)));
        return user;
    }

    /// <summary>
    /// The WPF module's session manager manager: the sessions are the multi-window manager's, as the program makes it,
    /// their windows standing in (each session gets a surface that records its calls).
    /// </summary>
    internal sealed class SessionWindows : ScopeHosted, IAppSessionManagerManager
    {
        private readonly IAppSessionScope.IFactory _factory;
        private IAppSessionManager? _manager;

        public SessionWindows(IAppSessionScope.IFactory factory) => _factory = factory;

        public event EventHandler<AppSessionStoppedArgs>? AppSessionStopped;

        public Task<bool> IsMultiWindowEnabledAsync(Google.Play.Games.Service.Phenotype.IPhenotypeFlagsController flags) =>
            Task.FromResult(true);

        public Task<IAppSessionManager> GetSessionManagerAsync(ExperimentFlagSnapshot snapshot,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState, ConfirmAppExitHandler confirmAppExitHandler)
        {
            if (_manager == null)
            {
                var surfaceState = new MutableProtoObservable<EmulatorSurfaceState>(new EmulatorSurfaceState());
                var surfaceReady = Stand.Of<IEmulatorSurfaceReadyController>();
                IEmulatorSurfaceController surface = null!;
                surface = Stand.Of<IEmulatorSurfaceController>(
                    ("get_ObservableEmulatorSurfaceState", _ => surfaceState),
                    ("GetSurfaceReadyController", _ => WhenActive().JustProvide(surfaceReady)));
                _manager = Adopt<IAppSessionManager>(new MultiAppSessionManager(_factory, null!, null!, null!,
                    appSessionModuleState, 1, () => new SurfacesCreator(TestScope.CreateActive(), surface),
                    confirmAppExitHandler, null!)).Scope;
                _manager.AppSessionStopped += (_, args) => AppSessionStopped?.Invoke(this, args);
            }

            return Task.FromResult(_manager);
        }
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
            ExperimentFlagSnapshot.Types.Features flags)
        {
            Requested = launchGameRequest;
            return WhenActive().JustProvide(_surface);
        }

        /// <summary>The request of the last surface asked for.</summary>
        public LaunchGamePcsRequest? Requested { get; private set; }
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
