using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Identity;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Identity.Api;
using Xunit;
using EncryptedAccount = Google.Hpe.Service.Accounts.PersistedAccountsState.Types.EncryptedAccount;

namespace Google.Hpe.Service.Tests.Accounts;

[Collection(ProgramStages.Name)]
public sealed class IdentityAccountMonitorTests
{
    /// <summary>Hosts the account's monitor, as the account scope does.</summary>
    private sealed class AccountHost : Module<Runnable>
    {
    }

    [Fact]
    public async Task ASignedInAccountIsAddedToTheAccountsManagerAndKeepsTheIdItIsGiven()
    {
        // The served flags turn the accounts sync on.
        await using var provider = BssServiceProviderTests.Create();
        var account = new MutableProtoObservable<EncryptedAccount>(
            new EncryptedAccount { Email = "player@example.com", RefreshToken = "refresh-1" });
        // As the account scope hands its identity id and refresh tokens to the monitor.
        var monitor = provider.GetService<IdentityAccountMonitor.Factory>().Create(CallRecorder.Of<IRecorderLogger>(),
            account.SplitControl(a => a.IdentityId, new EncryptedAccount.Types.IdentityId()), "player@example.com",
            account.AllChangesOfAsync(a => a.RefreshToken));
        new AccountHost().Adopt(monitor);
        await ProgramStages.ActivateAllAsync();

        // The id the account scope's AccountId waits for (the purchases' account id).
        var accountId = "";
        for (var waited = 0; accountId.Length == 0 && waited < 300; waited++)
        {
            await Task.Delay(100);
            accountId = account.GetCurrentState().IdentityId?.Id ?? "";
        }
        var identityController = provider.GetService<IIdentityModule>().IdentityController;
        await identityController.WaitForActivationAsync();
        var identity = identityController.GetValue();
        Assert.Equal(new[] { accountId }, (await identity.ListAccountsAsync(default)).Select(a => a.AccountId));
        // A new sign-in of the account is added again; the manager knows it under a new id.
        using (account.Mutate(out var signedInAgain))
        {
            signedInAgain.RefreshToken = "refresh-2";
        }
        for (var waited = 0; account.GetCurrentState().IdentityId.Id == accountId && waited < 300; waited++)
        {
            await Task.Delay(100);
        }
        Assert.NotEqual(accountId, account.GetCurrentState().IdentityId.Id);
    }
}
