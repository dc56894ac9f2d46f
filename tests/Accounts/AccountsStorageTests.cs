using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;
using Google.Play.Games.Encryption;
using Google.Play.Games.Service.Recorder;
using Google.Hpe.Service.Tests.Support;
using Xunit;
using Store = Google.Play.Games.DataStore.DataStore;

namespace Google.Hpe.Service.Tests.Accounts;

public sealed class AccountsStorageTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "accounts-storage-tests-" + Guid.NewGuid());
    private readonly KeyedEncryption _encryption = new(EncryptionManager.GenerateKey());

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task AccountsAreKeptAcrossReopenAndEachSaveReplacesThemAll()
    {
        var state = new PersistedAccountsState();
        state.Accounts["a@example.com"] = new() { Email = "a@example.com", RefreshToken = "ra", IsOnboarded = true };
        state.Accounts["b@example.com"] = new() { Email = "b@example.com", RefreshToken = "rb" };
        await Open(_encryption).SaveStateAsync(state);

        var reopened = Open(_encryption).LoadInitialState();
        Assert.Equal(state, reopened);

        reopened.Accounts.Remove("b@example.com");
        await Open(_encryption).SaveStateAsync(reopened);
        Assert.Equal(new[] { "a@example.com" }, Open(_encryption).LoadInitialState().Accounts.Keys);
    }

    [Fact]
    public async Task NothingStoredOrAnotherKeyLoadsNoAccounts()
    {
        Assert.Empty(Open(_encryption).LoadInitialState().Accounts);

        var state = new PersistedAccountsState();
        state.Accounts["a@example.com"] = new() { Email = "a@example.com" };
        await Open(_encryption).SaveStateAsync(state);

        Assert.Empty(Open(new KeyedEncryption(EncryptionManager.GenerateKey())).LoadInitialState().Accounts);
    }

    private AccountsStorage Open(IByteEncryptionManager encryption) =>
        new(new Store(_folder), null!, new LocalRecorderModule(), encryption);
}
