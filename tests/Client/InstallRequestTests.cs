using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Ipc;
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
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsInstallRequest_ReachesTheAndroidUsersInstallRequestToTheVm()
    {
        var sent = new TaskCompletionSource<InstallGameRequest>();
        await using var provider = AccountRequestTests.SignedInProgram(services => services.AddSingleton(
            AndroidUsersInTheVm(Stand.Of<IAndroidUserReadyController>(("InstallAsync", args =>
            {
                sent.TrySetResult((InstallGameRequest)args[0]!);
                return Task.FromResult(true);
            })))));
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var instances = provider.GetService<IInstancesModule>();
        await ProgramStages.ActivateAllAsync();
        var state = await instances.ObservableState.WaitUntil(s => s.Instances.Count == 1).WaitAsync(Timeout);

        var clientProcess = await AccountRequestTests.ActiveInstanceClientAsync(provider, "user@example.com", state);
        await AccountRequestTests.RequestUntilAnsweredAsync(clientProcess, IpcMethods.InstallGame,
            new InstallGameRequest { PackageName = "com.example.game" });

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
