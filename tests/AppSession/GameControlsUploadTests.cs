using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// The game controls' upload: a session of the program's app session module, its scope made by the container's
/// factory, ends with controls the user changed; the uploader sends them to the gateway (stubs/RemoteServers).
/// The session manager's surface (WPF) and the guest's Android user stand in.
/// </summary>
[Collection(RemoteServersCollection.Name)]
public class GameControlsUploadTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly RemoteServersStandIn _servers;

    public GameControlsUploadTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact]
    public async Task GooglesControlsTheUserRemappedInASessionAreUploadedWithoutLabelsWhenItEnds()
    {
        var root = TestScope.CreateActive();
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(p =>
                new SessionsOnStandInSurfaces(root, p.GetRequiredService<IAppSessionScope.IFactory>()));
        }, _servers.FlagsOverrideArg);
        await ProgramStages.ActivateAllAsync();
        var account = await _servers.SignInAsForegroundAsync(provider);
        var settings = await RunningProgram.ActiveAsync(provider.GetService<IUserSettingsModule>().Controller);
        var googles = Controls(InputProvider.Google, 44);
        settings.ProcessChangeUserSettingsRequest(new ChangeUserSettingsRequest
        {
            UserSettings =
            {
                new ChangeUserSettingsRequest.Types.UserSetting { UsageDiagnosticsReportingEnabled = true },
                new ChangeUserSettingsRequest.Types.UserSetting
                    { GameSetting = new GameSetting { PackageName = "com.game", InputMap = googles.ToByteString() } },
            },
        });

        var user = AndroidUser(account, provider.GetService<IRecorderModule>().GlobalRecorderLogger, root);
        var appSessions = provider.GetService<IAppSessionModule>();
        var request = new LaunchGameRequest { PackageName = "com.game", VersionName = "1.2" };
        Assert.True(await appSessions.Controller.LaunchAsync(request, user).WaitAsync(Timeout));
        var session = await RunningProgram.ActiveAsync(appSessions.GetAppSessionScope(request.ToAppSessionKey(user.Token)));

        // The user remaps the jump action in the game's controls.
        var remapped = Controls(InputProvider.User, 62);
        settings.ProcessChangeUserSettingsRequest(new ChangeUserSettingsRequest
        {
            UserSettings =
            {
                new ChangeUserSettingsRequest.Types.UserSetting
                    { GameSetting = new GameSetting { PackageName = "com.game", InputMap = remapped.ToByteString() } },
            },
        });
        for (var i = 0; i < 300 && session.GetInputMapIfChanged() == null; i++)
            await Task.Delay(100);
        await appSessions.Controller.ExitAppAsync("com.game", StoppingReason.PlayerStopped, user).WaitAsync(Timeout);

        var gateway = provider.GetService<IGatewayClientModule>();
        var signedIn = await RunningProgram.ActiveAsync(account.GetAuthenticatedScope());
        List<GameControlsData> uploaded = new();
        for (var i = 0; i < 300 && uploaded.Count == 0; i++)
        {
            await Task.Delay(100);
            uploaded = await gateway.GetGameControlsAsync(new[] { new GameControlsId { PackageName = "com.game" } }, signedIn);
        }
        var expected = remapped.Clone();
        expected.InputGroups[0].GroupLabel = "";
        expected.InputGroups[0].InputActions[0].ActionLabel = "";
        Assert.Equal(expected, Assert.Single(uploaded).InputMap);
    }

    /// <summary>
    /// A game's controls as Google provides them, one jump action on <paramref name="keycode"/>, the action's id
    /// given by <paramref name="actionProvider"/> (the user's once remapped).
    /// </summary>
    private static Google.Hpe.Shared.V1.InputMap Controls(InputProvider actionProvider, int keycode) => new()
    {
        InputMapId = new InputIdentifier { InputProvider = InputProvider.Google, UniqueId = "map-1" },
        InputGroups =
        {
            new InputGroup
            {
                InputGroupId = new InputIdentifier { InputProvider = InputProvider.Google, UniqueId = "moves" },
                GroupLabel = "Moves",
                InputActions =
                {
                    new InputAction
                    {
                        InputActionId = new InputIdentifier { InputProvider = actionProvider, UniqueId = "jump" },
                        ActionLabel = "Jump",
                        InputControls = new InputControls { Keycodes = { keycode } },
                    },
                },
            },
        },
    };

    /// <summary>The guest's Android user, signed in with <paramref name="account"/>, with the game installed.</summary>
    private static IAndroidUserController AndroidUser(IAccountController account, Google.Play.Games.Metrics.IRecorderLogger recorder,
        TestScope root)
    {
        var ready = Stand.Of<IAndroidUserReadyController>();
        var state = new MutableProtoObservable<AndroidUsersState.Types.AndroidUser>(new());
        IAndroidUserController user = null!;
        return user = Stand.Of<IAndroidUserController>(
            ("get_Token", _ => (AndroidUserToken)"user-1"),
            ("get_AndroidUserState", _ => state),
            ("get_AccountController", _ => account),
            ("get_RecorderLogger", _ => recorder),
            ("get_AsScopedController", _ => root.WhenActive().JustProvide(user)),
            ("EnsureAndroidUserReady", _ => root.WhenActive().JustProvide(ready)),
            ("IfAndroidUserReady", _ => root.WhenActive().JustProvide(ready)));
    }

    /// <summary>
    /// The app session managers as the program makes them (on the WPF dispatcher): sessions made by the container's
    /// scope factory, each on a surface that stands in for the emulator's window.
    /// </summary>
    private sealed class SessionsOnStandInSurfaces : ScopeHosted, IAppSessionManagerManager
    {
        private readonly TestScope _root;
        private readonly IAppSessionScope.IFactory _factory;

        public SessionsOnStandInSurfaces(TestScope root, IAppSessionScope.IFactory factory)
        {
            _root = root;
            _factory = factory;
        }

        public event EventHandler<AppSessionStoppedArgs>? AppSessionStopped;

        public Task<bool> IsMultiWindowEnabledAsync(Google.Play.Games.Service.Phenotype.IPhenotypeFlagsController flags) =>
            Task.FromResult(false);

        public Task<IAppSessionManager> GetSessionManagerAsync(ExperimentFlagSnapshot snapshot,
            MutableProtoObservable<AppSessionModuleState> appSessionModuleState, ConfirmAppExitHandler confirmAppExitHandler)
        {
            var surfaceReady = Stand.Of<IEmulatorSurfaceReadyController>();
            var surfaceState = new MutableProtoObservable<EmulatorSurfaceState>(new EmulatorSurfaceState());
            var surface = Stand.Of<IEmulatorSurfaceController>(
                ("get_ObservableEmulatorSurfaceState", _ => surfaceState),
                ("GetSurfaceReadyController", _ => _root.WhenActive().JustProvide(surfaceReady)));
            var surfaces = new AppSessionTests.SurfacesCreator(_root, surface);
            IAppSessionManager manager = new MultiAppSessionManager(_factory, null!, null!, null!,
                appSessionModuleState, 1, () => surfaces, confirmAppExitHandler, null!);
            _root.Adopt(manager);
            manager.AppSessionStopped += (sender, args) => AppSessionStopped?.Invoke(sender, args);
            return Task.FromResult(manager);
        }
    }
}
