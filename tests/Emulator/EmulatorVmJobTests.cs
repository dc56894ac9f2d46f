using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Clipboard;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.AppSession;
using Google.Hpe.Service.Tests.Client;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Ipc;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The emulator's jobs, from the emulator module as the container creates it, through the launch of the VM process
/// and the pipes it connects to, to the emulator VM stand-in and back.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class EmulatorVmJobTests
{
    private static readonly TimeSpan _timeout = EmulatorVmStandIn.Timeout;

    [Fact]
    public async Task StartLaunchesTheVmWhichBootsAndConnectsHealthy()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);

        var state = emulator.Module.ObservableEmulatorState.GetCurrentState();
        Assert.Equal((Connected, Connected), (state.Guest, state.Host));
        // The VM's own state and the guest's user reached the service.
        Assert.NotEqual(0, state.KiwiVmState.WindowState.Hwnd);
        Assert.Empty(state.AndroidUserStates[0].Apps.InstalledApps);
    }

    [Fact]
    public async Task StopShutsTheGuestDownAndTheVmExitsOnItsOwn()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        var exited = new TaskCompletionSource<EmulatorExitArgs>();
        emulator.Kiwi.EmulatorExited += (_, args) => exited.TrySetResult(args);

        Assert.True(await emulator.Controller.StopEmulatorAsync(StoppingReason.ProcessExit).WaitAsync(_timeout));

        var exit = await exited.Task.WaitAsync(_timeout);
        Assert.Equal((0L, EmulatorExitMethod.Userquit), (exit.ExitCode, exit.ExitMethod));
        await WaitUntilAsync(emulator, s => s.IsNotRunning());
    }

    /// <summary>
    /// The client's install and launch requests, taken by the container's active instance client controller for the
    /// signed-in account (saved on an earlier run; the gateway, the token servers and the game's window standing in),
    /// go through the app library and the app session to the account's Android user, which starts the VM and signs
    /// the account in there: the game is installed, then runs in the foreground.
    /// </summary>
    [Fact]
    public async Task TheClientsInstallAndLaunchRequestsInstallTheGameInTheVmAndRunItInTheForeground()
    {
        var sessions = new GameplayCrashTests.SessionManagers();
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(sessions);
            services.AddSingleton<IHttpRequestManager>(new TokenEndpoint());
            services.AddSingleton(SavedAccounts.Gateway());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
        }, provider => SavedAccounts.SaveAsync(provider, "player@example.com").Wait());
        var vm = provider.GetService<IEmulatorModule>().ObservableEmulatorState;
        var root = TestScope.CreateActive();
        // The game's window on Windows: one surface, ready at once.
        var surfaceReady = Stand.Of<IEmulatorSurfaceReadyController>();
        var surface = Stand.Of<IEmulatorSurfaceController>(
            ("get_ObservableEmulatorSurfaceState", _ => new MutableProtoObservable<EmulatorSurfaceState>(new())),
            ("GetSurfaceReadyController", _ => root.WhenActive().JustProvide(surfaceReady)));
        sessions.Manager = root.Adopt(new MultiAppSessionManager(provider.GetService<IAppSessionScope.IFactory>(),
            provider.GetService<IEmulatorModule>(), null!, provider.GetService<IKiwiEmulatorModule>(),
            new MutableProtoObservable<AppSessionModuleState>(new AppSessionModuleState()), 1,
            () => new SurfacesCreator(root, surface), new ConfirmAppExitHandler(CallRecorder.Of<IDialogService>()),
            null!)).Scope;
        var client = await root.WhenActive(provider.GetService<IClientModule>().GetClientController())
            .BlockingReturn(c => c).WaitAsync(_timeout);
        await client.StartClientAsync().WaitAsync(_timeout);
        var instances = await provider.GetService<IInstancesModule>().ObservableState
            .WaitUntil(s => s.ForegroundInstanceId != null, CancellationToken.None).WaitAsync(_timeout);
        var flags = await root.WhenActive(provider.GetService<IPhenotypeModule>().FlagsController).BlockingReturn(f => f);
        var account = await root.WhenActive(provider.GetService<IAccountsModule>().GetAccountScope("player@example.com"))
            .BlockingReturn(a => a);
        var (service, clientProcess) = AccountRequestTests.Connected();
        var activeInstance = root.Adopt(provider.GetService<IActiveInstanceClientControllerFactory>().Create(
            account.GetAuthenticatedScope(), (IClientProcessInvalidationHelper)client, service,
            provider.GetService<ILibraryStatePublisher.IFactory>().Create(instances.ForegroundInstanceId, flags, service)));
        service.StartHandshake();
        clientProcess.StartHandshake();
        await activeInstance.Scope.WaitForActivationAsync().WaitAsync(_timeout);

        await RequestAsync(clientProcess, IpcMethods.InstallGame, new InstallGameRequest { PackageName = "com.example.game" });
        var installed = await vm.WaitUntil(s => s.AndroidUserStates.Values.Any(u =>
            u.Apps.InstalledApps.Any(a => a.PackageName == "com.example.game")), CancellationToken.None).WaitAsync(_timeout);
        var user = installed.AndroidUserStates.Values.Single(u => u.Apps.InstalledApps.Count > 0);
        Assert.Equal(AndroidInstallSession.Types.Finished.Types.Result.Success,
            user.AndroidInstallSessions.InstallSessions.Single().Finished.Result);

        await RequestAsync(clientProcess, IpcMethods.LaunchGame, new LaunchGameRequest { PackageName = "com.example.game" });
        var launched = await vm.WaitUntil(s => s.AndroidUserStates[user.UserId.Id].Tasks.RunningTasks.Count > 0,
            CancellationToken.None).WaitAsync(_timeout);
        var task = Assert.Single(launched.AndroidUserStates[user.UserId.Id].Tasks.RunningTasks);
        Assert.Equal(("com.example.game", true), (task.PackageName, task.IsForeground));
    }

    [Fact]
    public async Task TextCopiedOnWindowsReachesTheGuestWhichSharesItBackWhileItsWindowShows()
    {
        var clipboard = new WindowsClipboard();
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            // The clipboard sharing as the WPF module registers it, the Windows clipboard standing in.
            services.AddSingleton<IClipboardOperations>(clipboard);
            services.AddSingleton<IClipboardMonitor>(clipboard);
            services.AddSingleton<ClipboardModule>();
            services.AddTransient<IEagerService<EmulatorCompatible>,
                SelfStartingEagerService<EmulatorCompatible, ClipboardModule>>();
        });
        var emulator = await StartedAsync(provider);

        // What the guest shares back is taken while its window shows.
        Assert.True(await emulator.Kiwi.RequestController.ShowWindowAsync(new ShowWindowRequest()));
        await WaitUntilAsync(emulator, s => s.WindowState?.IsVisible() == true);
        var sharedBack = clipboard.SetByTheService("copied while shown");
        clipboard.Copy("copied while shown");

        await sharedBack.WaitAsync(_timeout);
    }

    [Fact]
    public async Task ARefreshRateSetOnTheReadyEmulatorIsTheRateItRunsAt()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        Assert.NotEqual(60, emulator.Module.ObservableEmulatorState.GetCurrentState().Running.RefreshRate);

        // As the tray icon's refresh rate menu sets it: on the ready emulator, then the running state confirms it.
        var ready = emulator.Controller.GetEmulatorReadyScope();
        await ready.WaitForActivationAsync().WaitAsync(_timeout);
        Assert.True(await ready.GetValue().SetGuestVsyncAsync(
            new SetGuestVsyncRequest { VsyncPeriodNs = MonitorUtils.ConvertHertzToPeriodNs(60) }));

        await WaitUntilAsync(emulator, s => s.Running?.RefreshRate == 60);
    }

    [Fact]
    public async Task TheVmsSoundCardsPlayThroughItsOwnAudioSessions()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        var vm = ((IKiwiEmulator)emulator.Kiwi.Controller.GetValue()).KiwiVmCommUnit.ObservableKiwiVmCommState;

        // The sessions the audio control sets the Windows volume of: the emulator process's own.
        var audio = await vm.WaitUntil(s => s.KiwiVmAudioStates != null, CancellationToken.None).WaitAsync(_timeout);
        Assert.Equal(Enumerable.Range(0, 4), audio.KiwiVmAudioStates.AudioSessionStates.Select(session => session.CardIndex));
        Assert.All(audio.KiwiVmAudioStates.AudioSessionStates, session => Assert.Equal(
            (AudioSessionState.StateOneofCase.Initialized, EmulatorVmStandIn.LaunchedProcessId(provider)),
            (session.StateCase, session.ProcessId)));
        // Muting every card, as the locked screen does, is taken.
        Assert.True(await emulator.Kiwi.RequestController.SetAudioStateRequestAsync(
            new SetAudioStateRequest { PcmCardIndex = -1, IsMute = true }));
    }

    private static KiwiEmulatorState.Types.ConnectionStatus Connected => KiwiEmulatorState.Types.ConnectionStatus.Connected;

    private sealed record Emulator(IEmulatorModule Module, IEmulatorController Controller, IKiwiEmulatorModule Kiwi);

    /// <summary>
    /// The emulator started as the program starts it: a success once its guest connected, booted (as its serial log
    /// tells), healthy, with its user.
    /// </summary>
    private static async Task<Emulator> StartedAsync(BssServiceProvider provider)
    {
        var module = provider.GetService<IEmulatorModule>();
        await module.Controller.WaitForActivationAsync().WaitAsync(_timeout);
        var controller = module.Controller.GetValue();
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(_timeout));
        await module.ObservableEmulatorState.WaitUntil(s =>
                s.Running?.SessionInfo.Result == EmulatorSessionInfo.Types.EmulatorLaunchResult.Success &&
                s.Running.SessionInfo.AndroidBootProgress == 100 && s.Running.HealthStatus == HealthStatus.Healthy &&
                s.AndroidUserStates.ContainsKey(0),
            CancellationToken.None).WaitAsync(_timeout);
        return new Emulator(module, controller, provider.GetService<IKiwiEmulatorModule>());
    }

    /// <summary>
    /// The client process's request, asked again while the controller does not take requests yet (a request that comes
    /// sooner is answered as unknown, with no response).
    /// </summary>
    private static async Task RequestAsync<TRequest>(IpcHandler<Datagram> clientProcess,
        IIpcMethod<TRequest, EmptyResponse, Datagram> method, TRequest request)
    {
        var answered = new TaskCompletionSource<EmptyResponse>();
        // Sent again only when no answer came in two seconds (a request that came before the handlers were
        // registered), so that a slow answer doesn't make the job run twice.
        for (var i = 0; i < 30 && !answered.Task.IsCompleted; i++)
        {
            clientProcess.Request(method, request, response => answered.TrySetResult(response));
            await Task.WhenAny(answered.Task, Task.Delay(2000));
        }

        Assert.True(answered.Task.IsCompleted);
    }

    private static Task<EmulatorState> WaitUntilAsync(Emulator emulator, Func<EmulatorState, bool> condition) =>
        emulator.Module.ObservableEmulatorState.WaitUntil(condition, CancellationToken.None).WaitAsync(_timeout);

    /// <summary>The OAuth server's token endpoint: a refresh token is exchanged for an access token of its own.</summary>
    private sealed class TokenEndpoint : IHttpRequestManager
    {
        public Task<TResponse> SendPostUrlEncodedAsync<TResponse>(string url,
            IEnumerable<KeyValuePair<string, string>> requestBodyFormParams,
            Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default)
        {
            var form = requestBodyFormParams.ToDictionary(p => p.Key, p => p.Value);
            return parseResponse(form["grant_type"] != "refresh_token"
                ? new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = JsonContent.Create(new { error = "unsupported_grant_type" }) }
                : new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new Dictionary<string, object>
                    {
                        ["access_token"] = "access-" + form["refresh_token"], ["expires_in"] = 3600, ["token_type"] = "Bearer",
                    }),
                });
        }

        public Task<TResponse> SendHeadAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
            CancellationToken cancellationToken = default) => throw new HttpRequestException("No server at " + url);

        public Task<TResponse> SendGetAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
            CancellationToken cancellationToken = default) => throw new HttpRequestException("No server at " + url);

        /// <summary>The token bootstrap: a device's auth code for the refresh token it is sent.</summary>
        public Task<TResponse> SendPostJsonAsync<TResponse>(string url, string jsonPostBody,
            Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default)
        {
            if (!url.EndsWith("/tokenbootstrap"))
            {
                throw new HttpRequestException("No server at " + url);
            }

            var request = JsonDocument.Parse(jsonPostBody).RootElement;
            return parseResponse(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new
                {
                    token = $"code-{request.GetProperty("device_id")}-{request.GetProperty("refresh_token")}",
                }),
            });
        }
    }

    /// <summary>The Windows clipboard: its text, and the changes Windows reports.</summary>
    private sealed class WindowsClipboard : IClipboardOperations, IClipboardMonitor
    {
        private string? _text;

        private readonly List<(string Text, TaskCompletionSource Set)> _awaited = new();

        /// <summary>Completes once the service puts <paramref name="text"/> on the clipboard.</summary>
        public Task SetByTheService(string text)
        {
            var set = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_awaited)
            {
                _awaited.Add((text, set));
            }

            return set.Task;
        }

        public event EventHandler? OnClipboardContentChanged;

        public void Copy(string text)
        {
            _text = text;
            OnClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool TrySetText(string text)
        {
            _text = text;
            lock (_awaited)
            {
                _awaited.Where(a => a.Text == text).ToList().ForEach(a => a.Set.TrySetResult());
            }

            return true;
        }

        public bool TryGetText(out string? text)
        {
            text = _text;
            return text != null;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public void Dispose()
        {
        }
    }
}
