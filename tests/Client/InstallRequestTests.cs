using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class InstallRequestTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The client's request to install an Android game, taken by the IPC handler of the container's active instance
    /// client controller for the signed-in account, reaches the Android user of the account's instance, ready in the
    /// VM: the app library's installing scope sends it the request for that game.
    /// </summary>
    [Fact]
    public async Task TheClientsInstallRequest_ReachesTheAndroidUsersInstallRequestToTheVm()
    {
        var sent = new TaskCompletionSource<InstallGameRequest>();
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<IHttpRequestManager>(new RecordingHttpRequestManager());
            services.AddSingleton(SavedAccounts.Gateway());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
            services.AddSingleton(AndroidUsersInTheVm(Stand.Of<IAndroidUserReadyController>(("InstallAsync", args =>
            {
                sent.TrySetResult((InstallGameRequest)args[0]!);
                return Task.FromResult(true);
            }))));
        });
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var accounts = provider.GetService<IAccountsModule>();
        var instances = provider.GetService<IInstancesModule>();
        var clientModule = provider.GetService<IClientModule>();
        await ProgramStages.ActivateAllAsync();
        var root = TestScope.CreateActive();
        var client = await root.WhenActive(clientModule.GetClientController()).BlockingReturn(c => c).WaitAsync(Timeout);
        await client.StartClientAsync().WaitAsync(Timeout);
        var state = await instances.ObservableState.WaitUntil(s => s.Instances.Count == 1).WaitAsync(Timeout);
        var flags = await root.WhenActive(provider.GetService<IPhenotypeModule>().FlagsController).BlockingReturn(f => f);

        var (service, clientProcess) = AccountRequestTests.Connected();
        var account = await root.WhenActive(accounts.GetAccountScope("user@example.com")).BlockingReturn(a => a);
        var activeInstance = root.Adopt(provider.GetService<IActiveInstanceClientControllerFactory>().Create(
            account.GetAuthenticatedScope(), (IClientProcessInvalidationHelper)client, service,
            provider.GetService<ILibraryStatePublisher.IFactory>().Create(state.ForegroundInstanceId, flags, service)));
        service.StartHandshake();
        clientProcess.StartHandshake();
        await activeInstance.Scope.WaitForActivationAsync().WaitAsync(Timeout);
        // A request that comes before the controller takes requests is answered as unknown, with no response.
        var answered = new TaskCompletionSource<EmptyResponse>();
        for (var i = 0; i < 100 && !answered.Task.IsCompleted; i++)
        {
            clientProcess.Request(IpcMethods.InstallGame, new InstallGameRequest { PackageName = "com.example.game" },
                response => answered.TrySetResult(response));
            await Task.WhenAny(answered.Task, Task.Delay(300));
        }

        var request = await sent.Task.WaitAsync(Timeout);
        Assert.Equal("com.example.game", request.PackageName);
        Assert.Equal(state.Instances.Values.Single().Associations.AppLibraryId, request.AndroidAppLibraryId);
    }

    /// <summary>
    /// The Android users module as the VM keeps its users: each signed-in account's user is there at once, and ready
    /// as <paramref name="ready"/>.
    /// </summary>
    private static IAndroidUsersModule AndroidUsersInTheVm(IAndroidUserReadyController ready)
    {
        var vm = TestScope.CreateActive();
        Scoped<IAndroidUserController> User(object?[] args)
        {
            var accountScope = (Scoped<IAccountController>)args[^2]!;
            var userState = new MutableProtoObservable<AndroidUsersState.Types.AndroidUser>(new());
            IAndroidUserController user = null!;
            var scope = vm.WhenActive().JustProvide(user = Stand.Of<IAndroidUserController>(
                ("get_Token", _ => (AndroidUserToken)("user-" + args[^1])),
                ("get_Email", _ => args[^1]),
                ("get_AccountController", _ => accountScope.GetValue()),
                ("get_AndroidUserState", _ => userState),
                ("get_AsScopedController", _ => vm.WhenActive().JustProvide(user)),
                ("EnsureAndroidUserReady", _ => vm.WhenActive().JustProvide(ready)),
                ("WhenAndroidUserReady", _ => vm.WhenActive().JustProvide(ready)),
                ("IfAndroidUserReady", _ => vm.WhenActive().JustProvide(ready))));
            return scope;
        }
        return Stand.Of<IAndroidUsersModule>(
            ("get_ObservableAndroidUsersState", _ => new MutableProtoObservable<AndroidUsersState>(new())),
            ("CreateAndroidUser", args => ((AndroidUserToken)("user-" + args[^1]), User(args))),
            ("RecreateAndroidUserScope", User));
    }
}
