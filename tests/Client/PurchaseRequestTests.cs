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
using Google.Play.Games.Ipc;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PurchaseResult = Google.Hpe.Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult;
using PostPurchaseAction = Google.Hpe.Service.V1.ProcessPurchaseCompletionRequest.Types.PostPurchaseAction;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class PurchaseRequestTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The client's purchase request, taken by the container's active instance client controller for the signed-in
    /// account, reaches billing once the account's id is known from the accounts manager; billing answers unpaid, and
    /// the client is told the purchase failed.
    /// </summary>
    [Fact]
    public async Task TheClientsPurchaseRequest_ReachesBilling_AndTheClientIsToldItFailed()
    {
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<IHttpRequestManager>(new RecordingHttpRequestManager());
            services.AddSingleton(SavedAccounts.Gateway());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
        });
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var accounts = provider.GetService<IAccountsModule>();
        var instances = provider.GetService<IInstancesModule>();
        var clientModule = provider.GetService<IClientModule>();
        await ProgramStages.ActivateAllAsync();
        var root = TestScope.CreateActive();
        var client = await root.WhenActive(clientModule.GetClientController()).BlockingReturn(c => c).WaitAsync(Timeout);
        await client.StartClientAsync().WaitAsync(Timeout);
        var state = await instances.ObservableState.WaitUntil(s => s.ForegroundInstanceId != null).WaitAsync(Timeout);
        var flags = await root.WhenActive(provider.GetService<IPhenotypeModule>().FlagsController).BlockingReturn(f => f);

        var (service, clientProcess) = AccountRequestTests.Connected();
        var completed = new TaskCompletionSource<ProcessPurchaseCompletionRequest>();
        clientProcess.RegisterRequestHandler(IpcMethods.ProcessPurchaseCompletion,
            (ProcessPurchaseCompletionRequest request, Responder<EmptyResponse, Datagram> responder) =>
            {
                completed.TrySetResult(request);
                responder.Respond(new EmptyResponse());
            });
        var account = await root.WhenActive(accounts.GetAccountScope("user@example.com")).BlockingReturn(a => a);
        var activeInstance = root.Adopt(provider.GetService<IActiveInstanceClientControllerFactory>().Create(
            account.GetAuthenticatedScope(), (IClientProcessInvalidationHelper)client, service,
            provider.GetService<ILibraryStatePublisher.IFactory>().Create(state.ForegroundInstanceId, flags, service)));
        service.StartHandshake();
        clientProcess.StartHandshake();
        await activeInstance.Scope.WaitForActivationAsync().WaitAsync(Timeout);
        // The controller takes requests just after it is active; one that comes sooner is answered as unknown: the
        // client asks again.
        await AccountRequestTests.RequestUntilAnsweredAsync(clientProcess, IpcMethods.LaunchPurchase,
            new LaunchPurchaseRequest { ItemId = "gems.100", ItemType = 2 });

        var completion = await completed.Task.WaitAsync(Timeout);
        Assert.Equal(("gems.100", PurchaseResult.Failure, PostPurchaseAction.DoNothing),
            (completion.ItemId, completion.PurchaseResult, completion.PostPurchaseAction));
    }
}
