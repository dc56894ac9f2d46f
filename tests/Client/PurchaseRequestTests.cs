using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Xunit;
using PurchaseResult = Google.Hpe.Service.V1.ProcessPurchaseCompletionRequest.Types.PurchaseResult;
using PostPurchaseAction = Google.Hpe.Service.V1.ProcessPurchaseCompletionRequest.Types.PostPurchaseAction;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class PurchaseRequestTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The purchase request of the client the program started for the signed-in account reaches billing once the
    /// account's id is known from the accounts manager; billing answers unpaid, and the client is told the purchase failed.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsPurchaseRequest_ReachesBilling_AndTheClientIsToldItFailed()
    {
        await using var provider = AccountRequestTests.SignedInProgram();
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var instances = provider.GetService<IInstancesModule>();
        await ProgramStages.ActivateAllAsync();
        var state = await instances.ObservableState.WaitUntil(s => s.ForegroundInstanceId != null).WaitAsync(Timeout);

        var client = await AccountRequestTests.ActiveInstanceClientAsync(provider, "user@example.com", state);
        await AccountRequestTests.RequestUntilAnsweredAsync(client, IpcMethods.LaunchPurchase,
            new LaunchPurchaseRequest { ItemId = "gems.100", ItemType = 2 });

        const string asked = "<- ProcessPurchaseCompletion ";
        var line = (await client.LogOnceAsync(asked)).Split('\n').First(l => l.Contains(asked));
        var completion = ProcessPurchaseCompletionRequest.Parser.ParseJson(line[(line.IndexOf(asked) + asked.Length)..]);
        Assert.Equal(("gems.100", PurchaseResult.Failure, PostPurchaseAction.DoNothing),
            (completion.ItemId, completion.PurchaseResult, completion.PostPurchaseAction));
    }
}
