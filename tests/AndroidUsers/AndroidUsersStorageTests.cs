using Google.Hpe.Service.AndroidUsers;
using Google.Play.Games.Encryption;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Hpe.Service.Tests.Support;
using Xunit;
using Store = Google.Play.Games.DataStore.DataStore;

namespace Google.Hpe.Service.Tests.AndroidUsers;

public sealed class AndroidUsersStorageTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "android-users-storage-tests-" + Guid.NewGuid());
    private readonly KeyedEncryption _encryption = new(EncryptionManager.GenerateKey());

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task SavedUsersLoadAfterReopenAndLegacyTokensAreUpgraded()
    {
        var state = new PersistedAndroidUsersState();
        state.AndroidUsers["a"] = new PersistedAndroidUsersState.Types.PersistedAndroidUser
        {
            Email = "a@example.com", DeviceId = 7, AndroidUserToken = new AndroidUserToken("a"),
        };
        state.AndroidUsers["legacy"] = new PersistedAndroidUsersState.Types.PersistedAndroidUser
        {
            Email = "old@example.com", DeprecatedRawTokenString = "legacy",
        };
        await new AndroidUsersStorage.Factory(new Store(_folder)).Create(_encryption).SaveAsync(state);

        var loaded = new AndroidUsersStorage.Factory(new Store(_folder)).Create(_encryption).Load();

        Assert.Equal("a@example.com", loaded.AndroidUsers["a"].Email);
        Assert.Equal(7UL, loaded.AndroidUsers["a"].DeviceId);
        Assert.Equal(new AndroidUserToken("a"), loaded.AndroidUsers["a"].AndroidUserToken);
        Assert.Equal(new AndroidUserToken("legacy"), loaded.AndroidUsers["legacy"].AndroidUserToken);
        Assert.Equal("", loaded.AndroidUsers["legacy"].DeprecatedRawTokenString);
    }

    [Fact]
    public async Task NothingStoredOrUnreadableLoadsAnEmptyState()
    {
        Assert.Empty(new AndroidUsersStorage.Factory(new Store(_folder)).Create(_encryption).Load().AndroidUsers);

        var state = new PersistedAndroidUsersState();
        state.AndroidUsers["a"] = new PersistedAndroidUsersState.Types.PersistedAndroidUser { Email = "a@example.com" };
        await new AndroidUsersStorage.Factory(new Store(_folder)).Create(_encryption).SaveAsync(state);

        var otherKey = new KeyedEncryption(EncryptionManager.GenerateKey());
        Assert.Empty(new AndroidUsersStorage.Factory(new Store(_folder)).Create(otherKey).Load().AndroidUsers);
    }
}
