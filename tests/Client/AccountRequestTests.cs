using System.IO.Pipes;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class AccountRequestTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The client's sign-out request, taken by the IPC handler the client process controller makes for the signed-in
    /// account, reaches the client controller: the account is removed from the accounts storage and its scope ends
    /// with the user's sign-out. (The client process can't start here: it closes as it would without its files.)
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsSignOutRequest_RemovesTheAccountFromStorage_AndEndsItsScope()
    {
        await using var provider = SignedInProgram();
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var accounts = provider.GetService<IAccountsModule>();
        var clientModule = provider.GetService<IClientModule>();
        await ProgramStages.ActivateAllAsync();
        var root = TestScope.CreateActive();
        var client = await root.WhenActive(clientModule.GetClientController()).BlockingReturn(c => c).WaitAsync(Timeout);
        await client.StartClientAsync().WaitAsync(Timeout);
        var account = accounts.GetAccountScope("user@example.com");

        var (service, clientProcess) = Connected();
        using var handler = provider.GetService<ClientProcessControllerIpcHandler.Factory>().Create(
            await root.WhenActive(provider.GetService<IUserSettingsModule>().Controller).BlockingReturn(c => c),
            await root.WhenActive(provider.GetService<IAppLibraryModule>().Controller).BlockingReturn(c => c),
            (IClientProcessInvalidationHelper)client, service);
        handler.RegisterActiveAccountRequestHandlers(await root.WhenActive(account).BlockingReturn(a => a));
        var answered = new TaskCompletionSource<EmptyResponse>();
        clientProcess.Request(IpcMethods.RemoveAccount, new RemoveAccountRequest(), answered.SetResult);
        service.StartHandshake();
        clientProcess.StartHandshake();

        await answered.Task.WaitAsync(Timeout);
        await account.WaitForInvalidationAsync().WaitAsync(Timeout);
        Assert.Equal(SignOutReason.User, Assert.IsType<AccountRemovedReason>(account.FindInvalidationReason()).SignOutReason);
        Assert.True(await accounts.AccountsState.WaitUntil(s => s.Accounts.Count == 0, Timeout));
        var storage = provider.GetService<AccountsStorage>();
        for (var i = 0; i < 100 && storage.LoadInitialState().Accounts.Count > 0; i++)
        {
            await Task.Delay(100);
        }
        Assert.Empty(storage.LoadInitialState().Accounts);
    }

    /// <summary>
    /// The client's request to switch to another account's instance, taken by the IPC handler of the container's
    /// active instance client controller for the signed-in account, reaches the client controller: that instance and
    /// its account become the foreground ones.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsSwitchInstanceRequest_MakesTheOtherAccountsInstanceTheForegroundOne()
    {
        await using var provider = SignedInProgram();
        await SavedAccounts.SaveAsync(provider, "first@example.com", "second@example.com");
        var accounts = provider.GetService<IAccountsModule>();
        var instances = provider.GetService<IInstancesModule>();
        await ProgramStages.ActivateAllAsync();
        var state = await instances.ObservableState.WaitUntil(s => s.Instances.Count == 2).WaitAsync(Timeout);
        var second = state.Instances.Values.Single(i => i.Associations.Email == "second@example.com").InstanceId;

        var clientProcess = await ActiveInstanceClientAsync(provider, "first@example.com", state);
        await RequestUntilAnsweredAsync(clientProcess, IpcMethods.SwitchInstance,
            new SwitchInstanceRequest { InstanceId = second.Id });

        Assert.True(await instances.ObservableState.WaitUntil(s => second.Equals(s.ForegroundInstanceId), Timeout));
        Assert.True(await accounts.AccountsState.WaitUntil(s => s.ForegroundAccountEmail == "second@example.com", Timeout));
    }

    /// <summary>The container, with the hosts that the signed-in accounts' instances and their libraries ask at start.</summary>
    internal static BssServiceProvider SignedInProgram(Action<IServiceCollection>? replace = null) =>
        BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<IHttpRequestManager>(new RecordingHttpRequestManager());
            services.AddSingleton(SavedAccounts.Gateway());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
            replace?.Invoke(services);
        });

    /// <summary>
    /// The client started, and the IPC handler of the container's active instance client controller for the account
    /// <paramref name="email"/> (the foreground one of <paramref name="state"/>) joined to the client process's; returns
    /// the client process's handler.
    /// </summary>
    internal static async Task<IpcHandler<Datagram>> ActiveInstanceClientAsync(BssServiceProvider provider, string email,
        InstancesModuleState state)
    {
        var root = TestScope.CreateActive();
        var client = await root.WhenActive(provider.GetService<IClientModule>().GetClientController())
            .BlockingReturn(c => c).WaitAsync(Timeout);
        await client.StartClientAsync().WaitAsync(Timeout);
        var flags = await root.WhenActive(provider.GetService<IPhenotypeModule>().FlagsController).BlockingReturn(f => f);

        var (service, clientProcess) = Connected();
        var account = await root.WhenActive(provider.GetService<IAccountsModule>().GetAccountScope(email))
            .BlockingReturn(a => a);
        var activeInstance = root.Adopt(provider.GetService<IActiveInstanceClientControllerFactory>().Create(
            account.GetAuthenticatedScope(), (IClientProcessInvalidationHelper)client, service,
            provider.GetService<ILibraryStatePublisher.IFactory>().Create(state.ForegroundInstanceId, flags, service)));
        service.StartHandshake();
        clientProcess.StartHandshake();
        await activeInstance.Scope.WaitForActivationAsync().WaitAsync(Timeout);
        return clientProcess;
    }

    /// <summary>
    /// The client's request, sent until it is answered: the controller takes requests just after it is active; one
    /// that comes sooner is answered as unknown, with no response: the client asks again.
    /// </summary>
    internal static async Task RequestUntilAnsweredAsync<TRequest>(IpcHandler<Datagram> clientProcess,
        IpcMethod<TRequest, EmptyResponse> method, TRequest request)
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

    /// <summary>The service's and the client process's IPC handlers, joined by a pair of anonymous pipes.</summary>
    internal static (IpcHandler<Datagram> Service, IpcHandler<Datagram> Client) Connected()
    {
        var serviceToClient = new AnonymousPipeServerStream(PipeDirection.Out);
        var clientToService = new AnonymousPipeServerStream(PipeDirection.Out);
        return (new IpcHandler<Datagram>(new AnonymousPipeClientStream(PipeDirection.In, clientToService.ClientSafePipeHandle),
                serviceToClient, Datagram.Parser, true),
            new IpcHandler<Datagram>(new AnonymousPipeClientStream(PipeDirection.In, serviceToClient.ClientSafePipeHandle),
                clientToService, Datagram.Parser, true));
    }
}
