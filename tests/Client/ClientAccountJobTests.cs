using System.Diagnostics;
using System.IO.Pipes;
using System.Threading.Channels;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

/// <summary>
/// The client's account jobs, with the test as the client process at the other end of the service's IPC: the servers
/// are their stand-in (stubs/RemoteServers).
/// </summary>
[Collection(RemoteServersCollection.Name)]
public sealed class ClientAccountJobTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly RemoteServersStandIn _servers;

    public ClientAccountJobTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// A new account's client is sent the account's access token with onboarding required; the user's acceptance (the
    /// client's CompleteOnboarding) onboards the account; the client's RefreshAccessToken, taken by the client process
    /// controller's IPC handler, makes the account fetch a new access token from the token server.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientOnboardsANewAccount_AndItsRefreshRequestFetchesANewAccessToken()
    {
        await using var provider = BssServiceProviderTests.Create(null, _servers.FlagsOverrideArg);
        var accounts = provider.GetService<IAccountsModule>();
        await ProgramStages.ActivateAllAsync();
        var account = await RunningProgram.ActiveAsync((await _servers.SignInAsync(provider)).Account);
        var root = TestScope.CreateActive();
        var client = await root.WhenActive(provider.GetService<IClientModule>().GetClientController()).BlockingReturn(c => c)
            .WaitAsync(Timeout);
        await client.StartClientAsync().WaitAsync(Timeout);
        var (service, clientProcess) = Connected();
        var userStates = Channel.CreateUnbounded<UserStateUpdate>();
        clientProcess.RegisterRequestHandler(IpcMethods.UpdateUserState,
            (UserStateUpdate update, Responder<EmptyResponse, Datagram> responder) =>
            {
                responder.Respond(new EmptyResponse());
                userStates.Writer.TryWrite(update);
            });
        clientProcess.RegisterRequestHandler(IpcMethods.ClientNavigate,
            (ClientNavigateRequest _, Responder<EmptyResponse, Datagram> responder) => responder.Respond(new EmptyResponse()));
        var initializer = provider.GetService<IClientAccountInitializer.IFactory>()
            .Create((IClientProcessInvalidationHelper)client, Stopwatch.StartNew(), service);
        using var handler = provider.GetService<ClientProcessControllerIpcHandler.Factory>().Create(
            await root.WhenActive(provider.GetService<IUserSettingsModule>().Controller).BlockingReturn(c => c),
            await root.WhenActive(provider.GetService<IAppLibraryModule>().Controller).BlockingReturn(c => c),
            (IClientProcessInvalidationHelper)client, service);
        handler.RegisterActiveAccountRequestHandlers(account);
        service.StartHandshake();
        clientProcess.StartHandshake();

        var onboarded = initializer.EnsureAuthenticatedOnboardedClientAsync(account, () => { }, CancellationToken.None);
        var first = await userStates.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
        Assert.True(first.OnboardingRequired);
        Assert.NotEmpty(first.AccessToken);
        await RequestAsync(clientProcess, IpcMethods.CompleteOnboarding, new CompleteOnboardingRequest());
        Assert.True(await onboarded.WaitAsync(Timeout));
        Assert.True(account.IsOnboarded);

        await RequestAsync(clientProcess, IpcMethods.RefreshAccessToken, new RefreshAccessTokenRequest());
        Assert.NotEqual(first.AccessToken, await account.PreviewAccessToken()
            .WaitUntil(token => !string.IsNullOrEmpty(token) && token != first.AccessToken).WaitAsync(Timeout));
    }

    /// <summary>
    /// The active instance's client controller, for the foreground account, sends the client the user's notification
    /// settings; a setting the client changes is kept and sent to it again.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task ANotificationSettingTheClientChangesIsKeptAndSentBackToIt()
    {
        // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
        await using var provider = BssServiceProviderTests.Create(
            services => services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore()),
            _servers.FlagsOverrideArg);
        await ProgramStages.ActivateAllAsync();
        var account = await _servers.SignInAsForegroundAsync(provider);
        var state = await provider.GetService<IInstancesModule>().ObservableState
            .WaitUntil(s => s.ForegroundInstanceId != null).WaitAsync(Timeout);
        var root = TestScope.CreateActive();
        var client = await root.WhenActive(provider.GetService<IClientModule>().GetClientController()).BlockingReturn(c => c)
            .WaitAsync(Timeout);
        await client.StartClientAsync().WaitAsync(Timeout);
        var flags = await root.WhenActive(provider.GetService<IPhenotypeModule>().FlagsController).BlockingReturn(f => f);
        var (service, clientProcess) = Connected();
        var sent = Channel.CreateUnbounded<UpdateNotificationSettingsRequest>();
        clientProcess.RegisterRequestHandler(IpcMethods.UpdateNotificationSettings,
            (UpdateNotificationSettingsRequest update, Responder<EmptyResponse, Datagram> responder) =>
            {
                responder.Respond(new EmptyResponse());
                sent.Writer.TryWrite(update);
            });
        var activeInstance = root.Adopt(provider.GetService<IActiveInstanceClientControllerFactory>().Create(
            account.GetAuthenticatedScope(), (IClientProcessInvalidationHelper)client, service,
            provider.GetService<ILibraryStatePublisher.IFactory>().Create(state.ForegroundInstanceId, flags, service)));
        service.StartHandshake();
        clientProcess.StartHandshake();
        await activeInstance.Scope.WaitForActivationAsync().WaitAsync(Timeout);

        NotificationSettingState Announcements(UpdateNotificationSettingsRequest update) =>
            update.NotificationSettingsState.NotificationSetting.Single(s => s.Category == NotificationCategory.Announcements)
                .SettingState;
        Assert.Equal(NotificationSettingState.Enabled, Announcements(await sent.Reader.ReadAsync().AsTask().WaitAsync(Timeout)));
        await RequestAsync(clientProcess, IpcMethods.ChangeNotificationSettings, new ChangeNotificationSettingsRequest
        {
            ChangedNotificationSettings =
                { new NotificationSetting { Category = NotificationCategory.Announcements, SettingState = NotificationSettingState.Disabled } },
        });
        Assert.Equal(NotificationSettingState.Disabled, Announcements(await sent.Reader.ReadAsync().AsTask().WaitAsync(Timeout)));
    }

    /// <summary>
    /// The client's request, sent again after two seconds without an answer (one that comes before the handlers are
    /// registered is answered as unknown, with no response).
    /// </summary>
    private static async Task RequestAsync<TRequest>(IpcHandler<Datagram> clientProcess,
        IpcMethod<TRequest, EmptyResponse> method, TRequest request)
    {
        var answered = new TaskCompletionSource<EmptyResponse>();
        for (var i = 0; i < 15 && !answered.Task.IsCompleted; i++)
        {
            await clientProcess.Request(method, request, response => answered.TrySetResult(response));
            await Task.WhenAny(answered.Task, Task.Delay(2000));
        }
        Assert.True(answered.Task.IsCompleted);
    }

    /// <summary>The service's and the client process's IPC handlers, joined by a pair of anonymous pipes.</summary>
    private static (IpcHandler<Datagram> Service, IpcHandler<Datagram> Client) Connected()
    {
        var serviceToClient = new AnonymousPipeServerStream(PipeDirection.Out);
        var clientToService = new AnonymousPipeServerStream(PipeDirection.Out);
        return (new IpcHandler<Datagram>(new AnonymousPipeClientStream(PipeDirection.In, clientToService.ClientSafePipeHandle),
                serviceToClient, Datagram.Parser, true),
            new IpcHandler<Datagram>(new AnonymousPipeClientStream(PipeDirection.In, serviceToClient.ClientSafePipeHandle),
                clientToService, Datagram.Parser, true));
    }
}
